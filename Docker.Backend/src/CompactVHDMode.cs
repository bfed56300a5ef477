namespace Docker.Backend
{
    /// <summary>
    /// Disk compaction modes stored as ushort. Each member's number is explicit, so keep the values
    /// fixed.
    /// </summary>
    public enum CompactVHDMode : ushort
    {
        Full = 0,           // Traditional full offline compaction.
        Quick = 1,          // Quick file-level optimization, but no block-level
                            // optimization. This mode always attempts to execute
                            // and may significantly increase the disk file size if
                            // a large number of blocks are not in use.
        Retrim = 2,         // Zero and Trim any unused space in the file without performing
                            // a full file-compaction.
        Pretrimmed = 3,     // The user has trimmed the disk file externally and only requires
                            // a quick optimization to remove the remaining disk-file bloat.
        Prezeroed = 4,      // The user has zero'd the disk file externally and only requires
                            // a quick optimization to remove the remaining disk-file bloat.
    }
}
