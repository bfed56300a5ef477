/*
 * Reads the first instance of the WMI class Win32_ComputerSystem and copies its Manufacturer,
 * Model and Organization values into a ComputerSystemInfo. Any failure is logged, and a new
 * ComputerSystemInfo is returned with none of these values set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Docker.Core;

namespace Docker.ApiServices.Crash
{
  public class WmiComputerInfoAccess: IComputerInfoAccess
  {
    private readonly ILogger _logger;

    public WmiComputerInfoAccess(ILogger logger)
    {
      _logger = logger;
    }

    public ComputerSystemInfo GetComputerSystemInfo()
    {
      try
      {
        // First throws when the class has no instances, and the catch below handles that case too.
        var pdc = (new ManagementClass("Win32_ComputerSystem").GetInstances().Cast<ManagementBaseObject>().First()).Properties.Cast<PropertyData>();
        return CreateComputerSystemInfo(pdc);
      }
      catch (Exception exception)
      {
        _logger.Error("Could not get computer info:" + exception.Message);
        // Callers get a fresh object on failure rather than null.
        return new ComputerSystemInfo();   
      }
    }

    private ComputerSystemInfo CreateComputerSystemInfo(IEnumerable<PropertyData> properties)
    {
      var computerSystemInfo = new ComputerSystemInfo();

      // Properties other than the three in the switch are skipped.
      foreach (var property in properties)
      {
        switch (property.Name)
        {
          case "Manufacturer":
            // A null WMI value stays null rather than throwing in ToString.
            computerSystemInfo.Manufacturer = property.Value == null ? null : property.Value.ToString();
            break;

          case "Model":
            computerSystemInfo.Model = property.Value == null ? null : property.Value.ToString();
            break;

          case "Organization":
            computerSystemInfo.Organization = property.Value == null ? null : property.Value.ToString();
            break;
        }
      }
      return computerSystemInfo;
    }
  }
}
