using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.ProductivityAndCategories;

/// <summary>
/// A group (application, document or web site) with the time spent in it.
/// </summary>
public record ProductivityAndCategoriesTopGroup(string GroupKey, string Name, TimeSpanSeconds TotalTime) : ITopApplicationsModel;
