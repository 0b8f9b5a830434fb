/*
 * Launches a configured executable as an updater activation step: Init reads the 'file' and
 * 'parameters' attributes, and Execute later starts that file with those arguments.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Xml;
using Microsoft.ApplicationBlocks.Updater;
using Microsoft.ApplicationBlocks.Updater.Configuration;

#endregion

namespace TRStart
{
	public class TRStart : IActivationProcessor
	{
		UpdaterTask task;

		
		string file = string.Empty;
		/// <summary>
		/// Default arguments, kept unless a 'parameters' attribute overrides them.
		/// </summary>
		string parameters = "-s";
		
		public TRStart()
		{

		}
		

		public void Execute()
		{


			    Process pTR = new Process();
                pTR.StartInfo.FileName = file;
                pTR.StartInfo.CreateNoWindow = true;
                pTR.StartInfo.Arguments = parameters;
                // Returns once the process starts, without waiting for it to exit.
                pTR.Start();
			
		}

		#region IActivationProcessor Members


		public void Init(ActivationProcessorProviderData data, UpdaterTask task)
		{
			this.task = task;
			
			foreach(XmlAttribute att in data.AnyAttributes)
			{
				if(att.Name == "file")
				{
					file = att.Value;
				}
				if(att.Name == "parameters")
				{
					parameters = att.Value;
				}
			}

			// Without a 'file' attribute, configuration fails here instead of in Execute.
			if(file == string.Empty)
				throw new ArgumentException("Expecting the 'file' value.");
			
		}

		public void OnError()
		{
			//This activation processor doesn't define any specific actions for handling errors.
		}

		public void PrepareExecution()
		{
		 
		}


		#endregion
	}
}
