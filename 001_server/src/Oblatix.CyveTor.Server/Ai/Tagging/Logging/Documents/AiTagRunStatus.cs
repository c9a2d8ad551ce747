namespace Oblatix.CyveTor.Server.Ai.Tagging.Logging.Documents;

/// <summary>How an AI tagging run ended.</summary>
public enum AiTagRunStatus
{
    /// <summary>The run finished.</summary>
    Succeeded = 0,

    /// <summary>The run failed with an error.</summary>
    Failed = 1,

    /// <summary>The run was canceled before it finished.</summary>
    Canceled = 2,
}
