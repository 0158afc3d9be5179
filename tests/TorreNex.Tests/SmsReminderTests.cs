using System.Net;
using System.Net.Sockets;
using SmsGateway;
using TorreNex.Application.Customers;
using TorreNex.Application.Localization;
using TorreNex.Application.Messaging;
using Xunit;

namespace TorreNex.Tests;

public sealed class SmsReminderTests
{
    [Fact]
    public async Task The_gateway_receives_the_number_and_the_filled_reminder_in_english_and_bangla()
    {
        var gatewayUrl = $"http://127.0.0.1:{FreePort()}";
        await using var gateway = await SmsGatewayStub.StartAsync(gatewayUrl);
        await using var app = await TestApp.StartAsync(new Dictionary<string, string?>
        {
            ["SmsSettings:ApiUrl"] = gatewayUrl + "/api/send",
            ["SmsSettings:ApiKey"] = "test-key",
            ["SmsSettings:SenderId"] = "TORRENEX"
        });
        var customers = app.Get<ICustomerAccountService>();
        var customerId = await customers.CreateCustomerAsync("Karim", "01811223344", null, null);
        await customers.RecordCreditSaleAsync(customerId, Guid.NewGuid(), "POS-1001", 125_050);
        var customer = await customers.GetCustomerAsync(customerId);
        var language = app.Get<ILanguageService>();

        await SendReminderAsync(app, customer);
        language.SetLanguage(AppLanguage.Bangla);
        try
        {
            await SendReminderAsync(app, customer);
        }
        finally
        {
            language.SetLanguage(AppLanguage.English);
        }

        Assert.Collection(
            gateway.Messages,
            english =>
            {
                Assert.Equal(("01811223344", "TORRENEX"), (english.Number, english.Sender));
                Assert.StartsWith("Dear Karim, your due is ৳ 1,250.50.", english.Message);
            },
            bangla =>
            {
                Assert.Equal("01811223344", bangla.Number);
                Assert.StartsWith("প্রিয় Karim, আপনার বাকি ৳ 1,250.50", bangla.Message);
            });
    }

    [Fact]
    public async Task Without_a_configured_gateway_nothing_is_sent_and_nothing_throws()
    {
        var gatewayUrl = $"http://127.0.0.1:{FreePort()}";
        await using var gateway = await SmsGatewayStub.StartAsync(gatewayUrl);
        var message = new SmsMessage("01811223344", "Test", "BakiReminder", DateTime.UtcNow);

        await using (var noKey = await TestApp.StartAsync(new Dictionary<string, string?> { ["SmsSettings:ApiUrl"] = gatewayUrl + "/api/send" }))
        {
            await noKey.Get<ISmsService>().SendAsync(message);
        }

        // A gateway that does not answer is logged, not thrown.
        await using (var unreachable = await TestApp.StartAsync(new Dictionary<string, string?>
                     {
                         ["SmsSettings:ApiUrl"] = $"http://127.0.0.1:{FreePort()}/api/send",
                         ["SmsSettings:ApiKey"] = "test-key"
                     }))
        {
            await unreachable.Get<ISmsService>().SendAsync(message);
        }

        Assert.Empty(gateway.Messages);
    }

    /// <summary>Fills the reminder as CustomerAccountsViewModel.SendBakiReminderSmsAsync does.</summary>
    private static Task SendReminderAsync(TestApp app, CustomerAccountSummaryDto customer)
    {
        var body = app.Get<ILanguageService>().Translate("Dear {Name}, your due is ৳ {Balance}. Please pay it soon. TORRENEX - Lumora Systems.")
            .Replace("{Name}", customer.Name)
            .Replace("{Balance}", customer.CurrentBalance.ToString("N2"));
        return app.Get<ISmsService>().SendAsync(new SmsMessage(customer.Phone, body, "BakiReminder", DateTime.UtcNow));
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
