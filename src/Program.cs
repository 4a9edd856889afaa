/*
 * Entry point: loads the product configuration, shows its error in a message box and exits if that
 * fails, and otherwise runs the main window until it closes.
 */
namespace EvbeFen.BilingualManager;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // global:: keeps the WinForms SDK from generating a second ApplicationConfiguration.
        global::ApplicationConfiguration.Initialize();
        ProductConfiguration product;
        try
        {
            product = ProductConfiguration.Load();
        }
        catch (InvalidOperationException exception)
        {
            MessageBox.Show(exception.Message, MainForm.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Application.Run(new MainForm(product));
    }
}
