/*
 * Starts a WPF application and runs MainWindow as its main window.
 */
namespace Nightfall;

static class App
{
    [STAThread]
    static void Main() => new System.Windows.Application().Run(new MainWindow());
}
