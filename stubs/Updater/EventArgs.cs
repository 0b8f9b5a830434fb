// Stand-in for the Updater Application Block, which no package registry serves: the event
// arguments, delegates and activation types that TRUpdater and TRStart use.
using System;
using System.Xml;

namespace Microsoft.ApplicationBlocks.Updater
{
	#region Event arguments

	public class ManifestEventArgs : EventArgs
	{
		private Manifest manManifest;

		public ManifestEventArgs(Manifest manifest)
		{
			manManifest = manifest;
		}

		public Manifest Manifest
		{
			get { return manManifest; }
		}
	}

	public class DownloadStartedEventArgs : ManifestEventArgs
	{
		public DownloadStartedEventArgs(Manifest manifest) : base(manifest) { }
	}

	public class ActivationCompleteEventArgs : ManifestEventArgs
	{
		public ActivationCompleteEventArgs(Manifest manifest) : base(manifest) { }
	}

	public class DownloadProgressEventArgs : ManifestEventArgs
	{
		private long lBytesTransferred;
		private long lBytesTotal;

		public DownloadProgressEventArgs(Manifest manifest, long bytesTransferred, long bytesTotal) : base(manifest)
		{
			lBytesTransferred = bytesTransferred;
			lBytesTotal = bytesTotal;
		}

		public long BytesTransferred
		{
			get { return lBytesTransferred; }
		}

		public long BytesTotal
		{
			get { return lBytesTotal; }
		}
	}

	public class ManifestErrorEventArgs : ManifestEventArgs
	{
		private Exception exException;

		public ManifestErrorEventArgs(Manifest manifest, Exception exception) : base(manifest)
		{
			exException = exception;
		}

		public Exception Exception
		{
			get { return exException; }
		}
	}

	#endregion

	#region Delegates

	public delegate void DownloadStartedEventHandler(object sender, DownloadStartedEventArgs e);
	public delegate void DownloadProgressEventHandler(object sender, DownloadProgressEventArgs e);
	public delegate void DownloadCompletedEventHandler(object sender, ManifestEventArgs e);
	public delegate void DownloadErrorEventHandler(object sender, ManifestErrorEventArgs e);
	public delegate void ActivationInitializingEventHandler(object sender, ManifestEventArgs e);
	public delegate void ActivationStartedEventHandler(object sender, ManifestEventArgs e);
	public delegate void ActivationInitializationAbortedEventHandler(object sender, ManifestEventArgs e);
	public delegate void ActivationErrorEventHandler(object sender, ManifestErrorEventArgs e);
	public delegate void ActivationCompletedEventHandler(object sender, ActivationCompleteEventArgs e);

	#endregion

	#region Activation

	/// <summary>
	/// A task of a manifest's activation, run after the program has exited.
	/// </summary>
	public class UpdaterTask
	{
	}

	/// <summary>
	/// Runs one activation task.
	/// </summary>
	public interface IActivationProcessor
	{
		void Init(Configuration.ActivationProcessorProviderData data, UpdaterTask task);
		void PrepareExecution();
		void Execute();
		void OnError();
	}

	#endregion
}

namespace Microsoft.ApplicationBlocks.Updater.Configuration
{
	/// <summary>
	/// The attributes of a task in the manifest, other than its type.
	/// </summary>
	public class ActivationProcessorProviderData
	{
		private XmlAttribute[] axaAttributes;

		public ActivationProcessorProviderData(XmlAttribute[] anyAttributes)
		{
			axaAttributes = anyAttributes;
		}

		public XmlAttribute[] AnyAttributes
		{
			get { return axaAttributes; }
		}
	}
}
