namespace BriroLia;

/// <summary>The user's unit preference; Automatic picks per value (UnitDisplay.TransformUnit).</summary>
public enum DisplayUnits
{
    Automatic,
    Inches,
    Millimeters,
}

/// <summary>The unit one displayed dimension is shown in.</summary>
public enum DimensionUnit
{
    Inches,
    Millimeters,
}
