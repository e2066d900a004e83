/*
 * Runs a WinForms message loop with no main window and queues the update check onto it; if the
 * check returns false, the active licenses are shown and the loop is ended.
 */
using System.Windows.Forms;

namespace Zenberex;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // This must be installed before Post so that Current is not null, and the posted callback
        // then runs once Application.Run starts pumping messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var context = new ApplicationContext();
        // Güncelleme kontrolü mesaj döngüsü içinde, UI thread'inde çalışır
        SynchronizationContext.Current.Post(async _ =>
        {
            if (!await Updater.CheckAndUpdateAsync())
            {
                MessageBox.Show(LicenseStore.GetActiveLicenses(), "ZenbeRex");
                context.ExitThread();
            }
        }, null);
        Application.Run(context);
    }
}
