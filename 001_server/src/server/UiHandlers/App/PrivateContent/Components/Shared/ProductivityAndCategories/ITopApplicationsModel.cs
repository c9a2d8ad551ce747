using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.ProductivityAndCategories;

/// <summary>
/// Marks application usage view models that have total white activity time.
/// </summary>
public interface ITopApplicationsModel
{
    TimeSpanSeconds TotalTime { get; }
}
