// Stand-in for the Updater Application Block's manifest, which no package registry serves: only
// the members that TRUpdater and TRStart use, read from a small XML file of this stand-in's own:
//	<manifest id="TunnelRat-1.0.5.0">
//		<description>1.0.5.0</description>
//		<files folder="1.0.5.0"><file name="TunnelRat.exe" /></files>
//		<activation><task type="TRStart.TRStart, TRStart" file="TunnelRat.exe" /></activation>
//	</manifest>
// The files folder is relative to the manifest file; a task's attributes other than type are
// handed to its activation processor.
using System;
using System.IO;
using System.Xml;

namespace Microsoft.ApplicationBlocks.Updater
{
	/// <summary>
	/// One update: the version it brings, its files and its activation tasks.
	/// </summary>
	public class Manifest
	{
		private XmlDocument xdManifest;
		private string strFolder;

		public string ManifestId
		{
			get { return xdManifest.DocumentElement.GetAttribute("id"); }
		}

		/// <summary>
		/// The version that the update brings.
		/// </summary>
		public string Description
		{
			get { return xdManifest.DocumentElement["description"].InnerText; }
		}

		/// <summary>
		/// Only manifests marked Apply are downloaded and activated.
		/// </summary>
		public bool Apply { get; set; }

		/// <summary>
		/// Reads a manifest file.
		/// </summary>
		internal static Manifest Load(string strPath)
		{
			Manifest man = new Manifest();
			man.xdManifest = new XmlDocument();
			man.xdManifest.Load(strPath);
			man.strFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(strPath)), man.Files.GetAttribute("folder"));
			return man;
		}

		private XmlElement Files
		{
			get { return xdManifest.DocumentElement["files"]; }
		}

		/// <summary>
		/// Full paths of the update's files, in the folder they come from.
		/// </summary>
		internal string[] SourceFiles
		{
			get
			{
				XmlNodeList xnlFiles = Files.SelectNodes("file");
				string[] astrFiles = new string[xnlFiles.Count];
				for (int i = 0; i < xnlFiles.Count; i++)
				{
					astrFiles[i] = Path.Combine(strFolder, ((XmlElement)xnlFiles[i]).GetAttribute("name"));
				}
				return astrFiles;
			}
		}

		internal XmlNodeList Tasks
		{
			get { return xdManifest.DocumentElement.SelectNodes("activation/task"); }
		}

		/// <summary>
		/// Writes the manifest into the download folder, whose files it then names.
		/// </summary>
		internal void SaveTo(string strDownloadFolder)
		{
			XmlDocument xdCopy = (XmlDocument)xdManifest.Clone();
			xdCopy.DocumentElement["files"].SetAttribute("folder", ".");
			xdCopy.Save(Path.Combine(strDownloadFolder, "manifest.xml"));
		}
	}
}
