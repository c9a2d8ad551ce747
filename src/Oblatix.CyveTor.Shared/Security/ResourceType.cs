/*
 * Resource kinds of a ResourceKey; its Type:Id text parses back into these names.
 */
namespace Oblatix.CyveTor.Shared.Security;

public enum ResourceType
{
    Server,
    Team
}
