/*
 * Either runs a one-shot command-line switch and exits, or starts a local mode manager with the
 * arguments, waits for its termination signal and disconnects; on any exception the manager is
 * shut down if it was created, and the error is logged.
 */
using System;
using System.Threading;
using CalriNo.CommonLib.Extension;
using CalriNo.CommonLib.General;
using CalriNo.LECHardwareAbstraction;
using CalriNo.LECHardwareAbstraction.Utilities;
using LED = CalriNo.LECHardwareAbstraction.Utilities.LED;

namespace CalriNo.LocalManager
{
	public sealed class EntryPoint
	{
		private static void Main(string[] args)
		{
			LocalModeManager localManager = null;
		    try
			{
				//get the arguments
				foreach (string var in args)
				{
					if (var.StartsWith("-") || var.StartsWith("/"))
					{
						// Removes the leading - or / and lowercases the rest, so -A and /a match
						// alike; other switches reach the manager unchanged.
						switch(var.Remove(0,1).ToLower())
						{
							case "a":
								ProcessEx.TerminateProcesses();
								LED.LED_ON(LED.LED_ID.ONE);
								LED.LED_ON(LED.LED_ID.TWO);
								return;
							case "r":
								Thread.Sleep(3000);
								LECHAL.Instance.ResetBoard();
							return;
						}
					}
				}

				//intialize
				localManager = new LocalModeManager(args);
				localManager.Initialize();

				localManager.TerminateApplication.WaitOne();

			    //stop the manager
				localManager.Disconnect();
			}
			catch(Exception ex)
			{
			    //stop the manager
                if (localManager != null)
                    localManager.ShutdownSequence();

                Logging.Instance.Log(LogType.ERROR, "Exception was caught in LocalManager.Main");
			    Logging.Instance.Log(LogType.ERROR, ex.ToString());
			}
		}
	}
}
