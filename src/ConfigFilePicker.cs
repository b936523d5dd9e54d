/*
 * Shows an open-file dialog for choosing an rclone configuration file on its own STA thread and
 * returns the outcome as a task. The task holds the chosen path on OK, null on any other dialog
 * result, or the exception raised while showing the dialog.
 */
using System.Threading.Tasks;

namespace TorvaDor;

public static class ConfigFilePicker
{
    public static Task<string?> PickAsync()
    {
        // Continuations run asynchronously, so awaiting code does not resume on the dialog thread.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                using var dialog = new OpenFileDialog
                {
                    Title = "Выберите rclone.conf",
                    Filter = "Конфигурация rclone (rclone.conf)|rclone.conf|Все файлы (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    CheckFileExists = true,
                    CheckPathExists = true,
                    RestoreDirectory = true,
                    AutoUpgradeEnabled = false,
                    DereferenceLinks = false,
                    FileName = "rclone.conf"
                };
                var result = dialog.ShowDialog();
                completion.TrySetResult(result == DialogResult.OK ? dialog.FileName : null);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive if the app exits while the
            // dialog is open.
            IsBackground = true,
            Name = "PelreRia-rclone-config-picker"
        };
        // Common file dialogs need a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
