/*
 * Carries transfer state to the local helper UI: one row per transfer with its direction, byte
 * counts, state and error, and a snapshot holding those rows plus an overall ready flag and error
 * message.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TelteLin.WindowsSupport
{
    // Immutable IPC rows for the local helper UI.
    public sealed class FileTransferRow
    {
        public readonly string id, name, direction, state, error;
        public readonly long bytes, total;
        internal FileTransferRow(string id, string name, string direction, long bytes, long total, string state, string error)
        {
            this.id = id; this.name = name; this.direction = direction; this.bytes = bytes; this.total = total;
            this.state = state; this.error = error;
        }
    }
    public sealed class FileTransferSnapshot
    {
        public readonly ReadOnlyCollection<FileTransferRow> rows;
        public readonly bool ready;
        public readonly string error;
        internal FileTransferSnapshot(List<FileTransferRow> rows, bool ready, string error)
        {
            // AsReadOnly wraps the given list rather than copying it, so later changes to that
            // list show through the snapshot.
            this.rows = rows.AsReadOnly(); this.ready = ready; this.error = error;
        }
    }
}
