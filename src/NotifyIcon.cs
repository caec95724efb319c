using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The tray icon of a log window, over WinForms' own NotifyIcon. Click is raised with the form as
/// the sender.
/// </summary>
internal class NotifyIcon
{
  private readonly Form m_form;
  private readonly System.Windows.Forms.NotifyIcon m_icon = new System.Windows.Forms.NotifyIcon();

  public event EventHandler Click;

  public NotifyIcon(Form form)
  {
    m_form = form;
    m_icon.Click += delegate(object sender, EventArgs e)
    {
      if (Click != null)
        Click(m_form, e);
    };
  }

  /// <summary>
  /// Shows the icon in the tray; where the handle is zero, the form's own icon.
  /// </summary>
  public void Add(IntPtr hIcon)
  {
    m_icon.Icon = (hIcon == IntPtr.Zero) ? m_form.Icon : Icon.FromHandle(hIcon);
    m_icon.Text = m_form.Text;
    m_icon.Visible = true;
  }

  public void Remove()
  {
    m_icon.Visible = false;
  }
}
