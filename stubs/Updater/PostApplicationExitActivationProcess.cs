// Stand-in for the Updater Application Block's post-exit activation process: waits until the
// program has exited, copies the downloaded files into the program's folder and runs each
// activation task of their manifests.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.ApplicationBlocks.Updater.Configuration;

namespace Microsoft.ApplicationBlocks.Updater
{
	public class PostApplicationExitActivationProcess
	{
		public static void Main(string[] args)
		{
			int iPid = Int32.Parse(ConfigurationManager.AppSettings["ProcessId"]);
			while (IsRunning(iPid))
			{
				Thread.Sleep(200);
			}
			string strProgramFolder = AppDomain.CurrentDomain.BaseDirectory;
			Directory.SetCurrentDirectory(strProgramFolder);
			foreach (string strFolder in ConfigurationManager.AppSettings["Downloads"].Split(';'))
			{
				Manifest man = Manifest.Load(Path.Combine(strFolder, "manifest.xml"));
				foreach (string strFile in man.SourceFiles)
				{
					File.Copy(strFile, Path.Combine(strProgramFolder, Path.GetFileName(strFile)), true);
				}
				foreach (XmlElement xeTask in man.Tasks)
				{
					RunTask(xeTask);
				}
			}
		}

		private static bool IsRunning(int iPid)
		{
			try
			{
				return !Process.GetProcessById(iPid).HasExited;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		/// <summary>
		/// Creates the task's processor and runs it; OnError is called when a step throws.
		/// </summary>
		private static void RunTask(XmlElement xeTask)
		{
			List<XmlAttribute> lstAttributes = new List<XmlAttribute>();
			foreach (XmlAttribute xaAttribute in xeTask.Attributes)
			{
				if (xaAttribute.Name != "type") lstAttributes.Add(xaAttribute);
			}
			IActivationProcessor processor = (IActivationProcessor)Activator.CreateInstance(Type.GetType(xeTask.GetAttribute("type"), true));
			try
			{
				processor.Init(new ActivationProcessorProviderData(lstAttributes.ToArray()), new UpdaterTask());
				processor.PrepareExecution();
				processor.Execute();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Activation task " + xeTask.GetAttribute("type") + " failed: " + ex.Message);
				processor.OnError();
			}
		}
	}
}
