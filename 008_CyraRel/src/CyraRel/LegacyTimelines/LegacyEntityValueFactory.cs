/*
 * Builds EntityValues key/value sets for legacy folders, groups, group lists and activities.
 * References to other entities are stored as legacy string ids, and they are turned into entity
 * ids by looking up Change entries in dictionaries keyed by those ids. The referenced folders,
 * groups and group lists must therefore already have changes before their dependents are built.
 * Group and activity values start from fields parsed out of the resource's XML text data by
 * LegacyEntityTextDataHelper. Fixed fields are then appended, and every set is finished by
 * EntityValues.CreateNonNullValues.
 */
using System.Collections;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            values:
            [
                new KeyValuePair<string, object?>(
                    key: "name",
                    value: folder.DisplayName),
                new KeyValuePair<string, object?>(
                    key: "color",
                    value: folder.Color),
                new KeyValuePair<string, object?>(
                    key: "key",
                    value: folder.DisplayKey)
            ]);
    }

    /// <summary>
    /// The folders dictionary must contain the group's FolderId whenever one is set, or the indexer
    /// throws KeyNotFoundException.
    /// </summary>
    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        // ToArray parses the XML text data once, so the All check and the later Append calls reuse
        // the same pairs instead of re-parsing.
        IEnumerable<KeyValuePair<string, object?>> source = LegacyEntityTextDataHelper.
           GetValuesFromTextData(textData: group.TextData).ToArray();
        // DisplayName is appended only when no text-data pair has the key "name" with a non-null
        // value. For example, text data with no name element makes All return true, so the display
        // name is added as "name".
        if (source.All<KeyValuePair<string, object?>>(
                predicate: (Func<KeyValuePair<string,
                    object?>,
                    bool>)(valuePair =>
                {
                    return valuePair.Key != "name" ||
                           valuePair.Value ==
                           null;
                })))
        {
            source = source.Append<KeyValuePair<string, object?>>(
                element: new KeyValuePair<string, object?>(
                    key: "name",
                    value: group.DisplayName));
        }
        IEnumerable<KeyValuePair<string, object?>> source2 = source;
        object color = group.Color;
        object skipColor = group.SkipColor;
        object icon16 = group.Icon16;
        object icon32 = group.Icon32;
        IEnumerable<KeyValuePair<string, object?>> source3 =
            source2.Append<KeyValuePair<string, object?>>(new KeyValuePair<string, object?>(
                                                              key: "color",
                                                              value: color)).
               Append<KeyValuePair<string, object?>>(new KeyValuePair<string, object?>(key: "skipColor",
                                                                                       value: skipColor)).
               Append<KeyValuePair<string, object?>>(new KeyValuePair<string, object?>(key: "icon16",
                                                                                       value: icon16)).
               Append<KeyValuePair<string, object?>>(new KeyValuePair<string, object?>(key: "icon32",
                                                                                       value: icon32));
        // A group with no folder gets a null folderId entry instead of a lookup.
        string key = "folderId";
        int? folderId;
        if (group.FolderId != null)
        {
            // Dictionary indexing throws KeyNotFoundException if the folder's change was not
            // registered under this id.
            folderId = new int?(folders[group.FolderId].EntityId);
        }
        else
        {
            folderId = new int?();
        }

        object folderId2 = folderId;
        IEnumerable<KeyValuePair<string, object?>> source4 = source3.Append<KeyValuePair<string, object?>>(
                                                                  element: new KeyValuePair<string, object?>(key: key,
                                                                           value: folderId2)).
                                                              Append<KeyValuePair<string, object?>>(new
                                                                KeyValuePair<string,
                                                                    object?>(key: "key",
                                                                             value: group.DisplayKey));
        return EntityValues.CreateNonNullValues(values: source4.ToArray<KeyValuePair<string, object?>>());
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues(
            values:
            [
                new KeyValuePair<string, object?>(
                    key: "color",
                    value: groupList.Color),
                new KeyValuePair<string, object?>(
                    key: "groupIds",
                    value: groupList.GroupIds.
                        Select(
                            selector: (Func<string,
                                int>)(id =>
                            {
                                // Each group id must be present in groups or the indexer throws.
                                // The resulting int array keeps the order of GroupIds.
                                return groups[key: id].EntityId;
                            })).ToArray())
            ]);
    }

    /// <summary>
    /// Returns null, building no values, when CreateValidOrNull gives null for the activity's start
    /// and end times. Otherwise the text-data pairs are followed by name, groupId, groupListId,
    /// isActive and the time-interval field.
    /// </summary>
    public static EntityValues? CreateActivity(ActivityResource activity,
                                               bool setName,
                                               Dictionary<string, Change> groups,
                                               Dictionary<string, Change> groupLists)
    {
        ActivityTimeInterval activityTimeInterval =
            ActivityTimeInterval.CreateValidOrNull(start: activity.StartTime, end: activity.EndTime);
        if (activityTimeInterval == null)
            return null;
        // When setName is false, "name" is still appended but with a null value.
        IEnumerable<KeyValuePair<string, object?>> source = LegacyEntityTextDataHelper.
            GetValuesFromTextData(textData: activity.TextData).
            Append<KeyValuePair<string, object?>>(element: new KeyValuePair<string, object?>(
                                                      key: "name",
                                                      value: setName
                                                                 ? activity.DisplayName
                                                                 : null));
        // Group and group-list ids are resolved through the supplied dictionaries in the same way
        // as folders in CreateGroup. An absent id gives a null entry, and an unregistered id
        // throws KeyNotFoundException.
        string key = "groupId";
        int? nullable;
        if (activity.GroupId != null)
        {
            nullable = new int?(groups[key: activity.GroupId].EntityId);
        }
        else
        {
            nullable = new int?();
        }

        int? groupId = nullable;
        IEnumerable<KeyValuePair<string, object?>> source2 = source.Append<KeyValuePair<string, object?>>(
                                                                 new KeyValuePair<string, object?>(key: key,
                                                                  value: groupId));
        string key2 = "groupListId";
        int? nullable2;
        if (activity.GroupListId != null)
        {
            nullable2 = new int?(groupLists[key: activity.GroupListId].EntityId);
        }
        else
        {
            nullable2 = new int?();
        }

        int? groupListId = nullable2;
        IEnumerable<KeyValuePair<string, object?>> source3 = source2.Append<KeyValuePair<string, object?>>(
                                                                 new KeyValuePair<string, object?>(key: key2,
                                                                  value: groupListId));
        bool? isActive = activity.IsActive;
        IEnumerable<KeyValuePair<string, object?>> source4 =
            source3.Append<KeyValuePair<string, object?>>(
                element: new KeyValuePair<string, object?>(key: "isActive",
                                                           value: isActive)).
                Append<KeyValuePair<string, object?>>(element: activityTimeInterval.CreateFieldValue());
        return EntityValues.CreateNonNullValues(values: source4.ToArray<KeyValuePair<string, object?>>());
    }
}
