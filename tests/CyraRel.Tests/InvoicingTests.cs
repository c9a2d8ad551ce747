/*
 * Tests the invoicing requests on a reports server whose data folder is given two invoices before
 * it starts. InvoicingServer opens the program's services on the data folder, configures the
 * invoice database, writes the invoices, and disposes the services when seeding ends. The tests
 * then save and read back settings, taxes, labels, the logo and a client, and list and read the
 * invoices written at seeding.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;

namespace CyraRel.Tests;

/// <summary>
/// A server with the invoices 2026-001 and 2026-002. No request creates invoices, so they are written into the data
/// folder before the start.
/// </summary>
public sealed class InvoicingServer() : ReportsServer(new JsonObject(), SeedAsync)
{
    /// <summary>
    /// Runs on the data folder before the server starts; the await using disposes the services when
    /// seeding ends.
    /// </summary>
    private static async Task SeedAsync(string dataDir)
    {
        await using var services = await ProgramServices.StartAsync(dataDir);
        ((IDocumentDatabase)services.Get<InvoiceDatabase>()).Configure();
        foreach (var number in new[] { "2026-001", "2026-002" })
        {
            // Each invoice is created with id 0. The listing test expects id 1 to hold the first
            // number and the last invoice to be the second, so ids follow the order of creation.
            await services.Get<DocumentDatabase>().CreateAsync(new Invoice(0, number, null, new DateTime(2026, 3, 31), null, "Me", null, null, false,
                [], null, null, null), CancellationToken.None);
        }
    }
}

public class InvoicingTests(InvoicingServer server) : IClassFixture<InvoicingServer>
{
    [Fact]
    public async Task Invoicing_settings_taxes_and_labels_are_saved_and_read_back()
    {
        await server.RequestAsync("SaveInvoicingSettingsRequest", new
        {
            setDefault = true, defaultRate = 50, currencySignPositionRight = true,
            currency = new { code = "EUR", number = "978", decimalDigits = 2, englishName = "Euro", symbol = "€" }
        });
        await server.RequestAsync("SaveInvoiceTaxesRequest", new { taxes = new[] { new { name = "VAT", rate = 20 } } });
        // Each label is saved as its key with "My " in front, so every value read back is known in
        // advance; for example, billTo is read back as "My billTo".
        var labels = new[] { "from", "billTo", "invoiceNumber", "reference", "invoiceDate", "dueDate", "discount", "description", "taxName", "quantity",
            "rate", "amount", "subtotal", "totalBeforeTax", "total", "notes" }.ToDictionary(l => l, l => "My " + l);
        await server.RequestAsync("SaveInvoiceTranslationsRequest", new { translations = labels });

        var settings = (await server.RequestAsync("GetInvoicingSettingsRequest", new { })).GetProperty("settings");
        Assert.Equal(50, settings.GetProperty("defaultRate").GetInt32());
        Assert.Equal("EUR", settings.GetProperty("currency").GetProperty("code").GetString());
        var tax = Assert.Single((await server.RequestAsync("GetInvoiceTaxesRequest", new { })).GetProperty("taxes").EnumerateArray());
        Assert.Equal(20, tax.GetProperty("rate").GetDecimal());
        Assert.Equal("My billTo", (await server.RequestAsync("GetInvoiceTranslationLabelsRequest", new { })).GetProperty("labels").GetProperty("billTo").GetString());
    }

    [Fact]
    public async Task The_invoice_logo_is_uploaded_and_served()
    {
        // This expects no logo before the upload, which holds because no other test in the class
        // uploads one.
        Assert.False((await server.RequestAsync("InvoiceLogoExistsRequest", new { })).GetProperty("exists").GetBoolean());

        // The three bytes are sent as image/png, and the test checks that the served logo keeps
        // both that content type and the bytes.
        var file = new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } };
        (await server.Client.PostAsync("ui-api/invoices/saveLogo", new MultipartFormDataContent { { file, "file", "logo.png" } })).EnsureSuccessStatusCode();

        var logo = await server.Client.GetAsync("ui-api/invoices/getLogo");
        Assert.Equal("image/png", logo.Content.Headers.ContentType!.MediaType);
        Assert.Equal([1, 2, 3], await logo.Content.ReadAsByteArrayAsync());
        Assert.True((await server.RequestAsync("InvoiceLogoExistsRequest", new { })).GetProperty("exists").GetBoolean());
    }

    [Fact]
    public async Task An_invoicing_client_is_created_then_updated()
    {
        // Saving without an id creates a client; saving again with that id updates the same
        // client, which keeps its id.
        var created = (await server.RequestAsync("SaveInvoicingClientRequest", new { clientName = "Acme", address = "1 Road" })).GetProperty("client");
        var updated = (await server.RequestAsync("SaveInvoicingClientRequest",
            new { id = created.GetProperty("id").GetInt32(), clientName = "Acme Ltd", address = "2 Road" })).GetProperty("client");

        Assert.Equal(created.GetProperty("id").GetInt32(), updated.GetProperty("id").GetInt32());
        Assert.Equal("Acme Ltd", updated.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Invoices_are_listed_and_read_one_by_one()
    {
        // The two seeded invoices are listed; the last invoice is the second, and id 1 holds the
        // first.
        Assert.Equal(2, (await server.RequestAsync("GetInvoicesRequest", new { })).GetProperty("invoices").GetArrayLength());
        Assert.Equal("2026-002", (await server.RequestAsync("GetLastInvoiceRequest", new { })).GetProperty("invoice").GetProperty("invoiceNumber").GetString());
        Assert.Equal("2026-001", (await server.RequestAsync("GetInvoiceRequest", new { id = 1 })).GetProperty("invoice").GetProperty("invoiceNumber").GetString());
    }
}
