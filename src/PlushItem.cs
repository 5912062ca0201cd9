namespace ChiikawaCompany {
    /// <summary>
    /// The scrap component on each plush prefab that a defeated creature drops; value and indoor
    /// flag come from GrabbableObject.
    /// </summary>
    public sealed class PlushItem : GrabbableObject { }
}
