namespace BriroLia;

/// <summary>The product's web pages opened from the Help menu.</summary>
internal static class ProductUrls
{
    internal const string News = "https://labelworks.example/journal/";
    internal const string Support = "https://labelworks.example/support";
}
