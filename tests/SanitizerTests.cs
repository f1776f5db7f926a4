/*
 * Each test logs the same payment event through LogPayment, each time with different sanitizing
 * options, and asserts which values come out masked. The event mixes a destructured object with
 * several plain string properties. Together the tests cover the default rules, custom rules placed
 * ahead of them, and rules read from configuration.
 */
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Welsavel.CommonLogger.Tests;

public class SanitizerTests
{
    /// <summary>
    /// The sanitize callback runs after AddFileLogger inside the same options callback. The lj
    /// format writes plain strings without quotes and the destructured object as JSON, which the
    /// assertions match against.
    /// </summary>
    static string LogPayment(Action<WelsavelLoggerOptions> sanitize)
    {
        var directory = TestLog.NewDirectory();
        var logger = WelsavelLogFactory.CreateLogger(options =>
        {
            options.AddFileLogger(Path.Combine(directory, "app.log"), false, "{Message:lj}{NewLine}");
            sanitize(options);
        });
        var payment = new { CardNumber = "4111-1111-1111-1111", Cvv = "123", CardHolderName = "Ayse Yilmaz", Amount = 10 };
        logger.Information("Paid {@Payment} by {email} {phone} {mobile} {password} {UserName}",
            payment, "john.doe@example.com", "0532 123 45 67", "532 123 45 67", "hunter2", "johnny");
        return TestLog.Read(directory);
    }

    [Fact]
    public void Sanitize_with_defaults_masks_card_name_email_phone_cvv_and_password_at_any_depth()
    {
        var line = LogPayment(options => options.Sanitize());

        // Default masks, traced: the card keeps its first 6 digits with separators removed, plus
        // 10 stars, for 16 in all. The cvv becomes 3 stars, and the holder name keeps 2 letters
        // plus 4 stars. The 8-character email local part keeps 2 characters plus 6 stars. The
        // 11-digit phone keeps 5 leading and 2 trailing digits, and the 10-digit mobile keeps 4
        // and 2. The password becomes ***.
        Assert.Contains("\"CardNumber\":\"411111**********\"", line);
        Assert.Contains("\"Cvv\":\"***\"", line);
        Assert.Contains("\"CardHolderName\":\"Ay****\"", line);
        Assert.Contains("\"Amount\":10", line);
        Assert.Contains("by jo******@example.com 05321****67 5321****67 *** johnny", line);
        Assert.DoesNotContain("hunter2", line);
    }

    [Fact]
    public void Sanitize_rules_come_before_the_defaults_which_can_be_left_out()
    {
        // A custom cvv rule wins over the default cvv mask and replaces the whole value.
        var own = LogPayment(options => options.Sanitize(c => c.Sanitize("cvv", "own")));
        Assert.Contains("\"Cvv\":\"own\"", own);

        // With withDefaults set to false, only the password rule applies, so the card number and
        // the mobile stay raw.
        var line = LogPayment(options => options.Sanitize(c => c.Sanitize("password", "*"), withDefaults: false));
        Assert.Contains("4111-1111-1111-1111", line);
        Assert.Contains("532 123 45 67 * johnny", line);
    }

    [Fact]
    public void ReadFromConfig_sanitizes_by_pattern_and_leaves_ignored_names()
    {
        // With IgnoreCase, "name" matches CardHolderName and UserName, and "^card" matches both
        // card properties. The Ignore entry exempts UserName, and SetDefaults false leaves Cvv and
        // password untouched.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["WelsavelLogger:Sanitize:Sanitize"] = "name, ^card",
            ["WelsavelLogger:Sanitize:ReplaceString"] = "#",
            ["WelsavelLogger:Sanitize:IgnoreCase"] = "true",
            ["WelsavelLogger:Sanitize:OnlyPrimitive"] = "true",
            ["WelsavelLogger:Sanitize:Ignore"] = "username",
            ["WelsavelLogger:Sanitize:SetDefaults"] = "false",
        }).Build();

        var line = LogPayment(options => options.ReadFromConfig(configuration));

        Assert.Contains("\"CardNumber\":\"#\"", line);
        Assert.Contains("\"CardHolderName\":\"#\"", line);
        Assert.Contains("\"Cvv\":\"123\"", line);
        Assert.Contains("johnny", line);
        Assert.Contains("hunter2", line);
    }
}
