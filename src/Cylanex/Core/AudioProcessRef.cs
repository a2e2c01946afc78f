/*
 * Identifies a process by pid, creation time and executable path, so that a reused pid can be told
 * apart from the process first seen under it. Capture builds the value from live lookups, and
 * IsValid rejects partial captures. IsSameProcess is the identity check used by the mute tracker
 * and AudioReach, while the Equals members compare fields exactly.
 */
using System.Text;
using AudioInternal;


namespace Cylanex.Core {
    public readonly struct AudioProcessRef : IEquatable<AudioProcessRef> {
        private readonly uint pid;
        private readonly long birth;
        private readonly string exePath;

        public AudioProcessRef(
            uint Pid,
            long Birth,
            string ExePath
        )
        {
            pid = Pid;
            birth = Birth;
            exePath = ExePath;
        }

        public uint Pid {
            get => pid;
            init => pid = value;
        }

        public long Birth {
            get => birth;
            init => birth = value;
        }

        public string ExePath {
            get => exePath;
            init => exePath = value;
        }

        /// <summary>
        /// The creation time is read both before and after the path is resolved, and default is
        /// returned unless both reads agree and are positive. This keeps a pid that exits or is
        /// reused between the lookups from pairing one process's time with another's path. The path
        /// can still be empty, which IsValid then rejects.
        /// </summary>
        internal static AudioProcessRef Capture(
            uint processId
        )
        {
            var birth = ProcessTree.GetCreationTime(processId);
            var exePath = ProcessNameLookup.ResolveProcessName(processId).path;
            return birth <= 0 || ProcessTree.GetCreationTime(processId) != birth ? default : new AudioProcessRef(processId, birth, exePath);
        }

        /// <summary>
        /// default, with pid 0 and a null path, is never valid.
        /// </summary>
        internal bool IsValid => Pid != 0 && Birth > 0 && !string.IsNullOrEmpty(ExePath);

        /// <summary>
        /// Two invalid values never match, not even two defaults. Paths are compared ignoring case,
        /// unlike Equals, which compares them exactly: the same pid and time with paths that differ
        /// only in case count as the same process but are not Equal.
        /// </summary>
        internal bool IsSameProcess(
            AudioProcessRef other
        )
        {
            return IsValid && other.IsValid && Pid == other.Pid && Birth == other.Birth &&
                   string.Equals(ExePath, other.ExePath, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            _ = stringBuilder.Append("AudioProcessRef");
            _ = stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                _ = stringBuilder.Append(' ');
            }

            _ = stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(
            StringBuilder stringBuilder
        )
        {
            _ = stringBuilder.Append("Pid = ");
            _ = stringBuilder.Append(Pid.ToString());
            _ = stringBuilder.Append(", Birth = ");
            _ = stringBuilder.Append(Birth.ToString());
            _ = stringBuilder.Append(", ExePath = ");
            _ = stringBuilder.Append(ExePath);
            return true;
        }

        public static bool operator !=(
            AudioProcessRef left,
            AudioProcessRef right
        ) => !(left == right);


        public static bool operator ==(
            AudioProcessRef left,
            AudioProcessRef right
        ) => left.Equals(right);


        public override int GetHashCode()
        {
            return (EqualityComparer<uint>.Default.GetHashCode(pid) * -1521134295 +
                    EqualityComparer<long>.Default.GetHashCode(birth)) * -1521134295 +
                   EqualityComparer<string>.Default.GetHashCode(exePath);
        }

        public override bool Equals(
            object? obj
        ) => obj is AudioProcessRef other && Equals(other);

        public bool Equals(
            AudioProcessRef other
        ) => EqualityComparer<uint>.Default.Equals(pid, other.pid) &&
                 EqualityComparer<long>.Default.Equals(birth, other.birth) &&
                 EqualityComparer<string>.Default.Equals(exePath, other.exePath);

        public void Deconstruct(
            out uint Pid,
            out long Birth,
            out string ExePath
        )
        {
            Pid = this.Pid;
            Birth = this.Birth;
            ExePath = this.ExePath;
        }
    }
}
