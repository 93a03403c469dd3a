using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;
using PRIVIVANVehicle.ECU;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Loads an image file into an ECU and flashes it (IECU.LoadImageFile / Reflash) on a pool
    /// thread, showing each step and its percent on a screen's message text and progress bar.
    /// Back is held until the flash ends; done runs on the UI thread with the outcome.
    /// </summary>
    internal static class ReflashProgress
    {
        internal static void Run(Func<IECU> ecu, int flashType, string fileSpec, TextBlock message, ProgressBar bar, Action<bool> done)
        {
            App.Log.Debug("ReflashProgress.Run " + fileSpec + " flash type " + flashType);
            App.Instance.ScreenManager.BackAllowed = false;
            message.Text = Properties.Resources.BeginningReflash + "\n" + Properties.Resources.DontInterrupt;
            bar.Value = 0;
            Dispatcher dispatcher = message.Dispatcher;
            ThreadPool.QueueUserWorkItem(state =>
            {
                ReflashState step = ReflashState.Beginning;
                string failure = null;
                bool ok = false;
                try
                {
                    IECU target = ecu();
                    target.LoadImageFile(flashType, fileSpec);
                    ok = target.Reflash(flashType, (s, percent) =>
                    {
                        step = (ReflashState)s;
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            message.Text = StepText((ReflashState)s) + "\n" + Properties.Resources.DontInterrupt;
                            bar.Value = percent;
                        }));
                    }, (ex, text) => failure = text);
                    if (!ok)
                    {
                        // a refusal while erasing or writing is a failed write; one at the boot-load leaves the flash incomplete
                        failure = (step == ReflashState.Finishing ? Properties.Resources.CouldNotCompleteReflash : Properties.Resources.FlashWriteFailed) + "\n" + failure;
                    }
                }
                catch (Exception ex)
                {
                    App.Log.ErrorException("Reflash of " + fileSpec + " failed", ex);
                    failure = Properties.Resources.ReflashFailed + "\n" + ex.Message;
                }
                dispatcher.BeginInvoke(new Action(() =>
                {
                    App.Instance.ScreenManager.BackAllowed = true;
                    message.Text = ok ? Properties.Resources.ReflashComplete : failure;
                    done(ok);
                }));
            });
        }

        private static string StepText(ReflashState step)
        {
            switch (step)
            {
                case ReflashState.Beginning:
                    return Properties.Resources.BeginningReflash;
                case ReflashState.InProgress:
                    return Properties.Resources.ReflashInProgress;
                case ReflashState.Finishing:
                    return Properties.Resources.FinishingReflash;
                default:
                    return Properties.Resources.ReflashComplete;
            }
        }
    }
}
