using System.ComponentModel;
using Wellavik.UI.Hosts;
using Xunit;

namespace Wellavik.UI.Hosts.Windows.Tests;

public sealed class HostTests
{
    [Fact]
    public void SchliessenLaesstSichAblehnenUndBeendetDannStarte()
    {
        var anfragen = 0;
        Sta.Laufe(() =>
        {
            var host = new WindowsHost();
            host.Starte(() =>
            {
                var fenster = (WindowsFenster)host.ErzeugeFenster(new FensterOptionen("Test", 200, 100));
                fenster.SchliessenAngefragt += (CancelEventArgs e) => e.Cancel = ++anfragen == 1;
                fenster.Zeige();
                Win32.PostMessageW(fenster.Hwnd, Win32.WM_CLOSE, 0, 0);
                Win32.PostMessageW(fenster.Hwnd, Win32.WM_CLOSE, 0, 0);
            });
        });
        Assert.Equal(2, anfragen);
    }
}
