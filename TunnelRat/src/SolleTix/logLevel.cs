namespace SolleTix
{
	/// <summary>
	/// Defines the log levels supporte by this log object - similar to logger class in .NET 
	/// </summary>
	public enum logLevel : uint{
		/// <summary>
		/// Debug information is sent as defined by debug, trace apis
		/// </summary>
		Debug = 10,
		/// <summary>
		/// Errors
		/// </summary>
		Error = 20,
		/// <summary>
		/// Warnings
		/// </summary>
		Warn	 = 30,
		/// <summary>
		/// Informational events
		/// </summary>
		Info = 40,
		/// <summary>
		/// Eventing used when an event when happen to to specify the capture level all
		/// </summary>
		All = 100,
		/// <summary>
		/// Eventing used when an event when happen to to specify the capture level of none
		/// </summary>
		None = 1000
	};
}
