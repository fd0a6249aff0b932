/*
 * Base for the app's dialogs: layouts are written at 96 DPI, and each form is rescaled from that
 * base to the current DPI as it loads.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TwoTile.UI;

public class ScaledForm : Form
{
    internal const float DesignDpi = 96f;

    protected ScaledForm()
    {
        AutoScaleDimensions = new SizeF(DesignDpi, DesignDpi);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    protected override void OnLoad(EventArgs e)
    {
        AutoScaleDimensions = new SizeF(DesignDpi, DesignDpi);
        PerformAutoScale();
        base.OnLoad(e);
    }
}
