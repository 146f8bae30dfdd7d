/*
 * Read-only description of a report: its ids, its path on the report server, and its permission
 * ids. The proxy middleware uses ReportServerId to find the server and RelativePath as the default
 * target.
 */
using System.Collections.ObjectModel;

namespace obvoVio.ReportingServices.Plugin.Models;

public class ReportModel
{
    public ReportModel(string id, string name, string relativePath, int workspaceId, int reportServerId, IList<int> permissions)
    {
        Id = id;
        Name = name;
        RelativePath = relativePath;
        WorkspaceId = workspaceId;
        ReportServerId = reportServerId;

        // ReadOnlyCollection wraps the given list without copying it, so later changes to that
        // list still show through; a null list stays null.
        Permissions = permissions == null ? null : new ReadOnlyCollection<int>(permissions);
    }

    public string Id { get; }

    public string Name { get; }

    public string RelativePath { get; }

    public int WorkspaceId { get; }

    public int ReportServerId { get; }

    public ReadOnlyCollection<int> Permissions { get; }
}
