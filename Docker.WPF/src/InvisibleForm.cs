/*
 * Builds a form that shows nothing: fully transparent, minimized, off the taskbar, and resized to
 * zero once loaded.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Docker.WPF
{
  public class InvisibleForm : Form
  {
    public InvisibleForm()
    {
      Opacity = 0.0;
      ShowInTaskbar = false;
      WindowState = FormWindowState.Minimized;
      FormBorderStyle = FormBorderStyle.FixedToolWindow;

      Load += InvisibleForm_Load;
    }

    private void InvisibleForm_Load(object sender, EventArgs e)
    {
        Size = new Size(0, 0);
    }
  }
}
