/*
 * Answers the backend API's interactive questions with WPF dialogs. Each question is run on the
 * application dispatcher and blocks until the user replies. StartDebugAPIServer starts the pipe
 * server directly, with a service activator built from the shared singletons.
 */
using Docker.Backend.HttpAPI;
using Docker.Core;
using Docker.Core.BackendAPI;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Docker.Core.Di;
using System;
using Microsoft.Owin.Logging;

namespace Docker.WPF
{
  public class InteractiveBackendAPIActions : IBackendAPIActions
  {
    private readonly IDockerUsersGroup _dockerUsersGroup;
    private readonly Singletons _singletons;

    public InteractiveBackendAPIActions(
      IDockerUsersGroup dockerUsersGroup,
      Singletons singletons)
    {
      _dockerUsersGroup = dockerUsersGroup;
      _singletons = singletons;
    }

    public bool ShouldStartServiceManually()
    {
      // Invoke runs the confirm box on the UI thread and hands its answer back to the calling
      // thread.
      return Application.Current.Dispatcher.Invoke(ServiceNotRunningBox.ShowConfirm);
    }

    public void StartDebugAPIServer(string pipeName)
    {
      Server.Start(pipeName, _dockerUsersGroup, new ServiceActivator(_singletons), null);
    }

    public VersionMismatchResolution NegotiateDebugVersionMismatch(IVersion version)
    {
      return Application.Current.Dispatcher.Invoke(() =>
      {
        // don't break developer flow if we can't ask via GUI
        if (File.Exists("pinata-connect-service")) return VersionMismatchResolution.ConnectToRunningService;

        var shouldConnect = new DialogBox
        {
          Title = "Service is running",
          Message = { Text = "Service is running" },
          Description = $"Docker Desktop service version {version} is running",
          Image = { Source = new BitmapImage(new Uri("Images/msgWarning.png", UriKind.Relative)) },
          OkButton = { Content = "Connect to service", Width = 250 },
          CancelButton = { Content = "Launch debug server", Width = 250 }
        }.ShowYesNo();

        // OK maps to connecting to the running service; Cancel or any other false answer launches
        // the debug server.
        return shouldConnect
          ? VersionMismatchResolution.ConnectToRunningService
          : VersionMismatchResolution.LaunchDebugServer;
      });
    }
  }
}
