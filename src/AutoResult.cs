namespace PeldeBex.Stoker
{
    /// <summary>
    /// The answer to a request to switch or change a station. The rules panel shows its name.
    /// </summary>
    internal enum AutoResult
    {
        /// <summary>Done here, on the owner.</summary>
        Ok,
        /// <summary>Sent to the station's owner, who may still refuse.</summary>
        Sent,
        /// <summary>The feature, or the group for this kind of station, is off.</summary>
        Disabled,
        /// <summary>The station no longer exists.</summary>
        Gone,
        /// <summary>Zone Storage 0.3 runs this smelter itself.</summary>
        StandDown,
        /// <summary>A ward covers the station and does not permit the player.</summary>
        NoAccess,
        /// <summary>Nobody owns the station, or this peer no longer does.</summary>
        NoOwner,
        /// <summary>The rules changed since they were read.</summary>
        Stale,
        /// <summary>The rule text is refused.</summary>
        Invalid,
    }
}
