/*
 * Shows a reusable modal dialog for an unexpected exception. Show records the exception and sends
 * it to crash analytics, then fills in the title and message on the window's dispatcher and opens
 * the dialog. SetEngines must be called first for the reset button to appear. Closing is cancelled
 * and the window is only hidden, so the same instance can be shown again. The _mustDestroyOnClose
 * flag carries the quit choice into Cleanup, which then stops the Linux engine and signals the
 * backend before hiding.
 */
using Docker.ApiServices.Crash;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.GoBackend;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Docker.WPF
{
  public partial class ErrorReportWindow : Window
  {
    private readonly CrashAnalyticsSender _crashAnalyticsSender;
    private IGoBackendClient _goBackendClient;
    private IEngines _engines;
    /// <summary>
    /// Kept from the last Show call and passed to the backend's Sigterm during cleanup.
    /// </summary>
    private Exception _exception;

    /// <summary>
    /// Set only by the quit button; Cleanup clears it before acting, so one request triggers
    /// teardown once.
    /// </summary>
    private bool _mustDestroyOnClose;

    public ErrorReportWindow(CrashAnalyticsSender crashAnalyticsSender)
    {
      _crashAnalyticsSender = crashAnalyticsSender;
      InitializeComponent();
    }

    /// <summary>
    /// If this is never called, _engines stays null and Show hides the reset button.
    /// </summary>
    public void SetEngines(IEngines engines, IGoBackendClient goBackendClient)
    {
      _engines = engines;
      _goBackendClient = goBackendClient;
    }

    public void Show(Exception exception, string customMessage)
    {
      _exception = exception;
      // Analytics go out on the calling thread before any UI work.
      _crashAnalyticsSender.SendAutomaticErrorAnalytics(exception);

      // setting properties from non-owning thread can trigger some WPF stuff to crash
      Dispatcher.Invoke(() =>
      {
        var formatter = new ExceptionMessageFormatter(exception);

        // A custom message gives only its first line as the title, e.g. "Disk full\nretry" gives
        // "Disk full"; the body always comes from the formatter.
        var title = string.IsNullOrEmpty(customMessage) ?
        formatter.GetErrorWindowTitleText() :
        customMessage.Split('\n')[0];
        ErrorText.Text = title;
        ErrorMessage.Text = formatter.GetErrorWindowMessageText();

        ResetButton.Visibility = _engines == null ? Visibility.Hidden : Visibility.Visible;

        // ShowDialog blocks inside the dispatcher call, so Show returns to its caller only after
        // the dialog loop ends.
        ShowDialog();
        Activate();
      });
    }

    private void Cleanup()
    {
      if (_mustDestroyOnClose)
      {
        _mustDestroyOnClose = false;
        // Exceptions thrown synchronously by the stop call or Sigterm are swallowed, so the window
        // still hides.
        try
        {
          _engines.StopAndDestroyAsync(ContainerEngineMode.Linux, true);

          _goBackendClient?.Sigterm(_exception);
        }
        catch
        {
          // noop 
        }
      }

      Hide();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      e.Cancel = true; // prevent WPF from fully destroying window so it can be re-used
      // Runs for every close request, from the title bar or from Close() in ResetClicked.
      Cleanup();
    }

    private void QuitClicked(object sender, RoutedEventArgs e)
    {
      Hide();
      // The flag is set before Cleanup so teardown and Sigterm happen before the whole application
      // exits.
      _mustDestroyOnClose = true;
      Cleanup();
      System.Windows.Forms.Application.Exit();
    }

    private void OnErrorMessageDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ErrorMessage.SelectAll();
    }

    private void ResetClicked(object sender, RoutedEventArgs e)
    {
      if (ResetToDefaultBox.ShowConfirm())
      {
        _engines.ResetToDefaultAsync();
        // Clearing the flag stops the Close below, which goes through OnClosing and Cleanup, from
        // destroying the engines being reset.
        _mustDestroyOnClose = false;
        Close();
      }
    }

    private void DiagnoseAndFeedbackClicked(object sender, RoutedEventArgs e)
    {
      var process = new Process
      {
        StartInfo = new ProcessStartInfo("https://docs.product.example/desktop/windows/troubleshoot/#diagnosing-from-the-terminal")
      };
      process.Start();
    }
  }
}
