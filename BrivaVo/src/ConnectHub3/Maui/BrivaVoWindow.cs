/*
 * Window subclass that App creates once as its main window; only the page constructor subscribes
 * to Destroying.
 */
namespace BrivaVo.ConnectHub3.Maui;

public class BrivaVoWindow : Window
{
    public BrivaVoWindow() : base()
    {

    }

    public BrivaVoWindow(Page page) : base(page)
    {
        this.Destroying += BrivaVoWindow_Destroying;
    }

    private void BrivaVoWindow_Destroying(object? sender, EventArgs e)
    {

    }
}
