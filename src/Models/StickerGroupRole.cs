namespace BriroLia.Models;

/// <summary>What a library group holds: the user's own, or one the app keeps for a purpose.</summary>
public enum StickerGroupRole
{
    User,
    DocumentAssets,
    ImportedFiles,
    Pasted,
}
