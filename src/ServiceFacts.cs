/*
 * Snapshot of one Windows service's name, state, start mode and image path.
 */
using System.ServiceProcess;

namespace ELTEVEX.RemoteSupport;

internal sealed record ServiceFacts(
    string Name,
    string DisplayName,
    ServiceControllerStatus Status,
    ServiceStartMode StartType,
    string? ImagePath);
