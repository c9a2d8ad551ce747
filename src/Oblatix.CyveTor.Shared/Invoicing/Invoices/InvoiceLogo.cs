namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// The logo image printed on invoices, as uploaded: its file name (whose extension gives the image type) and bytes.
/// </summary>
public record InvoiceLogo(string Filename, byte[] FileContents);
