using Valtavex.Feedback.Client.Drafts;
using Valtavex.Feedback.Core.Models;
using Valtavex.Feedback.Core.Redaction;
using Valtavex.Feedback.Core.Validation;

namespace MiroRix.Tests.Feedback;

public sealed class FeedbackCoreTests
{
    private static FeedbackDraft ValidDraft() => new()
    {
        Kind = FeedbackKind.Bug,
        Title = "Le bouton Exporter ne répond pas",
        Description = "Après un import CSV, le bouton Exporter reste grisé.",
        ContactEmail = "vendeuse@exemple.fr",
    };

    [Theory]
    [InlineData("Title", "court", null, null)]
    [InlineData("Description", null, "trop bref", null)]
    [InlineData("ContactEmail", null, null, "pas-une-adresse")]
    public void Validator_refuses_each_field_out_of_its_rule(string field, string? title, string? description, string? email)
    {
        var draft = ValidDraft();
        if (title is not null) draft.Title = title;
        if (description is not null) draft.Description = description;
        if (email is not null) draft.ContactEmail = email;

        var result = FeedbackValidator.Validate(draft);

        var error = Assert.Single(result.Errors);
        Assert.Equal(field, error.Field);
        Assert.False(string.IsNullOrWhiteSpace(error.Message));
    }

    [Fact]
    public void Validator_refuses_an_attachment_of_a_type_not_allowed()
    {
        var draft = ValidDraft();
        draft.Attachments.Add(new FeedbackAttachment { FileName = "a.exe", ContentType = "application/x-msdownload", Content = [1, 2] });
        draft.Attachments.Add(new FeedbackAttachment { FileName = "a.png", ContentType = "image/png", Content = [1, 2] });

        var error = Assert.Single(FeedbackValidator.Validate(draft).Errors);
        Assert.Equal("Attachments", error.Field);
        Assert.Contains("application/x-msdownload", error.Message);
    }

    [Fact]
    public void Redactor_masks_emails_bearer_tokens_and_key_value_secrets()
    {
        var text = LogRedactor.Redact("user=anne@exemple.fr sent Bearer abc.DEF-123 with api_key=sk_live_42 password=\"ouvre sésame\" ok");

        Assert.DoesNotContain("anne@exemple.fr", text);
        Assert.DoesNotContain("abc.DEF-123", text);
        Assert.DoesNotContain("sk_live_42", text);
        Assert.DoesNotContain("sésame", text);
        Assert.Contains("ok", text);
        Assert.Contains("[expurgé]", text);
    }

    [Fact]
    public async Task Draft_store_round_trips_a_draft_and_skips_a_corrupt_file()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var store = new LocalDraftStore("MiroRix.Tests", root);
        var draft = ValidDraft();
        draft.Consent = ConsentFlags.IncludeAttachments | ConsentFlags.AllowContact;
        draft.Attachments.Add(new FeedbackAttachment { FileName = "capture.png", ContentType = "image/png", Content = [9, 8, 7] });

        await store.SaveAsync(draft);
        var loaded = await store.LoadAsync(draft.ClientRequestId);

        Assert.NotNull(loaded);
        Assert.Equal(draft.Title, loaded!.Title);
        Assert.Equal(draft.Consent, loaded.Consent);
        Assert.Equal(new byte[] { 9, 8, 7 }, Assert.Single(loaded.Attachments).Content);

        await File.WriteAllTextAsync(Path.Combine(root, "MiroRix.Tests", "drafts", "broken.json"), "{ not json");
        var listed = await store.ListAsync();
        Assert.Equal(draft.ClientRequestId, Assert.Single(listed).ClientRequestId);
        Assert.Null(await store.LoadAsync("missing"));
    }
}
