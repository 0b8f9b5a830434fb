/*
 * Declares two int enums: a Start/Stop action and an Up/Down/Unknown/Refresh status.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace TunnelRat
{
	/// <summary>
	/// Implicit numbering makes Start 0 and Stop 1.
	/// </summary>
	public enum action:int{Start, Stop};
	public enum status:int{Up, Down, Unknown, Refresh};
}
