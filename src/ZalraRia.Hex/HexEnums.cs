namespace ZalraRia.Hex
{
    /// <summary>
    /// Byte-sized: HexSpawnData writes the kind as one byte.
    /// </summary>
    public enum HexSpawnKind : byte { Item, Creature }

    /// <summary>
    /// Byte-sized: HexOwnerData writes the action as one byte.
    /// </summary>
    public enum HexOwnerAction : byte { Kill, Drops, Tame }

    /// <summary>
    /// How one owner batch ended, as HexOwnerTally records it.
    /// </summary>
    public enum HexBatchState { Completed, Refused, Unknown }
}
