using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// The images of the mail layout: the files in <c>MailTemplates/Images</c> beside the program, sent inline with the
/// file name without extension as content id (<c>logo.png</c> is shown as <c>cid:logo</c>). None where the folder
/// does not exist.
/// </summary>
public static class MailAttachmentHelper
{
    public const string LogoContentId = "logo";

    private static readonly Dictionary<string, string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
    };

    public static string ImagesDir => Path.Combine(Paths.ApplicationDir, "MailTemplates", "Images");

    public static IReadOnlyList<Attachment> GetTemplateImages() =>
        !Directory.Exists(ImagesDir)
            ? []
            : Directory.GetFiles(ImagesDir)
                .Where(file => ImageTypes.ContainsKey(Path.GetExtension(file)))
                .Order(StringComparer.Ordinal)
                .Select(file => new Attachment
                {
                    FileName = file,
                    ContentType = ImageTypes[Path.GetExtension(file)],
                    ContentId = Path.GetFileNameWithoutExtension(file),
                    IsInline = true
                })
                .ToArray();
}
