using System.Management;

namespace LorneRo.Services;

/// <summary>
/// Sends keys through the Hyper-V virtual keyboard over WMI, as the process identity (the console
/// window's network-only management logon).
/// </summary>
public static class HyperVKeyboardService
{
    /// <summary>
    /// Calls Msvm_Keyboard.TypeCtrlAltDel on the VM; a non-zero return value is thrown as an error.
    /// </summary>
    public static Task SendCtrlAltDeleteAsync(string hostName, Guid vmId) => Task.Run(() =>
    {
        var scope = WmiQuery.Connect(hostName, @"root\virtualization\v2");
        using var vm = WmiQuery.Select(scope,
                $"SELECT * FROM Msvm_ComputerSystem WHERE Name = '{vmId:D}'")
            .Cast<ManagementObject>().FirstOrDefault()
            ?? throw new InvalidOperationException($"VM {vmId:D} was not found on {hostName}.");
        using var keyboard = vm.GetRelated("Msvm_Keyboard").Cast<ManagementObject>().FirstOrDefault()
            ?? throw new InvalidOperationException($"VM {vmId:D} on {hostName} has no virtual keyboard.");
        var result = Convert.ToUInt32(keyboard.InvokeMethod("TypeCtrlAltDel", null));
        if (result != 0)
            throw new InvalidOperationException($"Msvm_Keyboard.TypeCtrlAltDel returned {result}.");
    });
}
