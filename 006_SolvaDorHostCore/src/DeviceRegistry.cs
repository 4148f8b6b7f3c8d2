/*
 * Lists, looks up, renames, annotates and changes the status of paired devices held in the
 * repository's state. Each changing method first resolves the selector to a fixed id with Find,
 * then finds the device again by that id inside repository.Update and changes it there. A change
 * to any status other than Active also ends the device's sessions through SessionManager. Renames
 * and status changes write a host event only after the update returns. Names are checked against
 * one pattern, which pairing uses too.
 */
using System.Text.RegularExpressions;

namespace SolvaDor.Host.Core;

/// <summary>
/// Device management. Managed identity is the public key pair (spec 8.4.2);
/// names are labels only, unique among non-revoked devices.
/// </summary>
public sealed partial class DeviceRegistry
{
    private readonly HostRepository repository;
    private readonly SessionManager sessions;
    private readonly IHostEventLog events;
    private readonly TimeProvider timeProvider;

    public DeviceRegistry(HostRepository repository, SessionManager sessions,
                          IHostEventLog events, TimeProvider time)
    {
        this.repository = repository;
        this.sessions = sessions;
        this.events = events;
        timeProvider = time;
    }

    public IReadOnlyList<Device> List() =>
        repository.Read(s => s.Devices.ToList());

    /// <summary>Selector is a device id or a unique non-revoked name.</summary>
    public Device Find(string idOrName)
    {
        // An id match wins over a name match. The name match ignores case and revoked devices, and
        // SingleOrDefault throws if two non-revoked devices share the name.
        return repository.Read(s =>
            s.Devices.FirstOrDefault(d => d.Id == idOrName)
            ?? s.Devices.SingleOrDefault(d => string.Equals(d.Name, idOrName,
                 StringComparison.OrdinalIgnoreCase) && d.Status != DeviceStatus.Revoked))
            ?? throw new InvalidOperationException($"No device '{idOrName}'.");
    }

    public Device Rename(string idOrName, string newName)
    {
        // The name is validated before the lookup, so a bad name fails with ArgumentException even
        // when the device does not exist.
        ValidateName(newName);
        var id = Find(idOrName).Id;
        var updated = repository.Update(s =>
        {
            // The device itself is excluded, so a change of case only, such as "phone" to "Phone",
            // is allowed. Names held by revoked devices can be reused.
            if (s.Devices.Any(d => d.Id != id && d.Status != DeviceStatus.Revoked
                                   && string.Equals(d.Name, newName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A device named '{newName}' already exists.");
            var device = s.Devices.Single(x => x.Id == id);
            device.Name = newName;
            return device;
        });
        events.Write(new HostEvent(timeProvider.GetUtcNow(), HostEventType.DeviceRenamed,
                                   updated.Id, updated.Name));
        return updated;
    }

    /// <summary>Sets the device's note; blank clears it.</summary>
    public Device SetNote(string idOrName, string? note)
    {
        var id = Find(idOrName).Id;
        return repository.Update(s =>
        {
            var device = s.Devices.Single(x => x.Id == id);
            // A whitespace-only note becomes null, and any other note is stored trimmed, so "
            // spare  " is saved as "spare".
            device.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
            return device;
        });
    }

    public async Task<Device> SetStatusAsync(string idOrName, DeviceStatus status,
        CancellationToken cancellationToken = default)
    {
        var id = Find(idOrName).Id;
        var device = repository.Update(s =>
        {
            var d = s.Devices.Single(x => x.Id == id);
            // Revoked is final: no status, not even Revoked again, can be set on a revoked device.
            if (d.Status == DeviceStatus.Revoked)
                throw new InvalidOperationException("A revoked device cannot be changed. Pair it again as a new device.");
            d.Status = status;
            return d;
        });
        // Disabled and Revoked end sessions with the reason "device disabled" or "device revoked".
        // The status is already stored when this runs, and the event below is written only after
        // termination completes.
        if (status != DeviceStatus.Active)
            await sessions.TerminateAsync(device.Id, $"device {status.ToString().ToLowerInvariant()}",
                                          cancellationToken).ConfigureAwait(false);
        events.Write(new HostEvent(timeProvider.GetUtcNow(),
            status == DeviceStatus.Active ? HostEventType.DeviceEnabled
            : status == DeviceStatus.Disabled ? HostEventType.DeviceDisabled
            : HostEventType.DeviceRevoked, device.Id, device.Name));
        return device;
    }

    /// <summary>
    /// The first character must be a letter or digit, followed by up to 39 letters, digits, spaces,
    /// dots, underscores or hyphens, so "my-phone" passes while " phone" and ".x" fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 ._-]{0,39}$")]
    private static partial Regex NameRegex();

    public static void ValidateName(string name)
    {
        // The null and whitespace check runs first, so IsMatch is never called with null.
        if (string.IsNullOrWhiteSpace(name) || !NameRegex().IsMatch(name))
            throw new ArgumentException(
                "Device name must be 1-40 characters: letters, digits, space, '.', '_' or '-'.",
                nameof(name));
    }
}
