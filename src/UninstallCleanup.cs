/*
 * Turns off auto-start unconditionally, then, only when removable user data exists, asks the user
 * whether to delete that data as well.
 */
using System.Windows.Forms;
using VoiceInput.Core;

namespace VoiceInput.Windows;

internal static class UninstallCleanup
{
    public static void PromptAndRemove()
    {
        AutoStart.Set(false);

        if (!PeltevelUserData.HasRemovableData())
        {
            return;
        }

        // The second button (No) is the default, so pressing Enter keeps the data; only an
        // explicit Yes reaches the delete.
        var answer = MessageBox.Show(
            "Also remove Typewave downloads and settings from this PC?" + Environment.NewLine + Environment.NewLine +
            "This deletes the local speech model, GPU files, and saved settings. Keep them if you plan to install Typewave again.",
            "Remove Typewave files?",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);

        if (answer != DialogResult.Yes)
        {
            return;
        }

        PeltevelUserData.DeleteAll();
    }
}
