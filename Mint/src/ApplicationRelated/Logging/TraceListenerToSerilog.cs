/*
 * Forwards System.Diagnostics trace output to Serilog's static logger at Debug level.
 */
using System;
using System.Diagnostics;

using Serilog;

namespace Mint.ApplicationRelated.Logging
{
	public class TraceListenerToSerilog : TraceListener
	{
		public override void Write(string message)
		{
			Log.Debug(message);
		}

		public override void WriteLine(string message)
		{
			// Routes through Write, so each line also logs at Debug, keeping its trailing newline.
			Write(message + Environment.NewLine);
		}
	}


}
