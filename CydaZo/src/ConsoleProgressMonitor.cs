/*
 * Writes each firmware update progress report to the console as one line with the percentage and a
 * word for the state, such as "40%  updating..", through a shared instance; a state not in the
 * switch prints nothing.
 */
using System;
using GNAudio.DeviceApis.FirmwareUpdate.Facade;

namespace CydaZo
{
	internal class ConsoleProgressMonitor : IProgressMonitor
	{
		public static readonly ConsoleProgressMonitor Instance = new ConsoleProgressMonitor();

		public void ProgressChanged(int percentage, ProgressState state)
		{
			switch (state)
			{
				case ProgressState.Starting:
					Console.WriteLine("{0}%  starting..", percentage);
					break;
				case ProgressState.InProgress:
					Console.WriteLine("{0}%  updating..", percentage);
					break;
				case ProgressState.Done:
					Console.WriteLine("{0}%  complete", percentage);
					break;
				case ProgressState.Failed:
					Console.WriteLine("{0}%  failed", percentage);
					break;
				case ProgressState.NoUpdatesNeeded:
					Console.WriteLine("{0}%  already up-to-date", percentage);
					break;
			}
		}
        
		/// <summary>
		/// Reports a failure as a 100% step, so a failure is printed in the same format as a
		/// finished update.
		/// </summary>
		internal static void Failed()
		{
			Instance.ProgressChanged(100, ProgressState.Failed);
		}
	}
}
