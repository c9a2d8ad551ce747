namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Whether a tag activity counts (<see cref="Confirmed"/>) or is a proposal, such as an AI tag, that the user is to
/// confirm or reject (<see cref="Draft"/>). The change log keeps a draft's status by name; a confirmed activity has none.
/// </summary>
public enum TagActivityStatus
{
    Confirmed,
    Draft
}
