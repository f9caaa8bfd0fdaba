namespace ImportExportLib
{
    /// <summary>
    /// The display a FieldLevel II .gps file is made for. Only FLII may exceed the storage size
    /// limit.
    /// </summary>
    public enum FieldLevelIITypes
    {
        Tmx,
        AgL2,
        FLII,
    }
}
