/*
 * Builds a hashed identity for the current machine. `MachineGuid` reads the Windows MachineGuid
 * from the registry, and `BoardUuid` walks the raw SMBIOS firmware table to find the board UUID.
 * `Read` hashes each value under its own label with `DeviceKey.Hash`. On other systems, or when
 * reading fails, both helpers return null, so the machine key falls back to the machine name and
 * the hardware key is left null.
 */
namespace SAP_AddOns_WebApp.Services;

using Microsoft.Win32;
using SAP_AddOns_License;
using System.Runtime.InteropServices;

/// <summary>Định danh máy đã băm: khóa máy, khóa phần cứng (nếu đọc được) và tên máy.</summary>
public sealed record DeviceIds(string MachineKey, string? HardwareKey, string MachineName);

/// <summary>Đọc MachineGuid của Windows và UUID bo mạch (SMBIOS loại 1), băm trước khi dùng.</summary>
public static class DeviceIdentity
{
    // 'RSMB' — bảng SMBIOS thô.
    private const uint RawSmbios = 0x52534D42;

    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    public static DeviceIds Read(IConfiguration configuration)
    {
        // The machine key is never missing: without a MachineGuid it hashes the machine name with
        // a "name:" prefix.
        var machine = MachineGuid() ?? "name:" + Environment.MachineName;
        var board = BoardUuid();
        return new DeviceIds(DeviceKey.Hash("machine", machine),
            DeviceKey.IsUsableHardwareId(board) ? DeviceKey.Hash("hardware", board) : null,
            Environment.MachineName);
    }

    private static string? MachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Uses the 64-bit view so that a 32-bit process reads the same key.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing value, a value that is not a string, or an empty string all count as
            // absent.
            return key?.GetValue("MachineGuid") is string { Length: > 0 } value ? value : null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return null;
        }
    }

    private static string? BoardUuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The first call with a null buffer returns the size the table needs; anything under 8
            // bytes cannot hold the header.
            var size = GetSystemFirmwareTable(RawSmbios, 0, null, 0);
            if (size < 8) return null;
            var table = new byte[(int)size];
            if (GetSystemFirmwareTable(RawSmbios, 0, table, size) < 8) return null;
            // Header bytes 4 to 7 hold the length of the structure data, which starts at byte 8;
            // the end is capped at the buffer size.
            var end = Math.Min(table.Length, 8 + BitConverter.ToInt32(table, 4));
            var offset = 8;
            while (offset + 4 <= end)
            {
                // Each structure starts with a type byte and the length of its formatted part.
                // Type 127 marks the end, and a length below 4 stops the walk.
                int type = table[offset], length = table[offset + 1];
                if (length < 4 || type == 127) break;
                // Type 1 carries its 16-byte UUID at offset 8 of the structure, so it needs bytes
                // offset+8 to offset+23 inside the table.
                if (type == 1 && length >= 25 && offset + 24 <= end)
                    return new Guid(table.AsSpan(offset + 8, 16)).ToString().ToUpperInvariant();
                // Bỏ qua phần chuỗi của cấu trúc, kết thúc bằng hai byte 0.
                var next = offset + length;
                while (next + 1 < end && (table[next] != 0 || table[next + 1] != 0)) next++;
                // Skips the double zero that ends the strings; e.g. length 27 at offset 8 with
                // strings "A\0\0" gives next 35→36, then offset 38.
                offset = next + 2;
            }
            return null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException)
        {
            return null;
        }
    }
}
