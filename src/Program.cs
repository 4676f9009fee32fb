/*
 * Runs the cursor form for the current user and shows any exception that escapes it in an error
 * box titled with the product name.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { Application.Run(new Studio(Engine.ForUser())); }
        catch (Exception error) { MessageBox.Show(error.Message, Studio.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
