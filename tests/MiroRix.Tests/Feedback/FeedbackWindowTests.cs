using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using StandInServer;
using Valtavex.Feedback.Avalonia;
using Valtavex.Feedback.Avalonia.Controls;
using Valtavex.Feedback.Avalonia.ViewModels;
using Valtavex.Feedback.Avalonia.Views;
using Valtavex.Feedback.Client;
using Valtavex.Feedback.Client.Api;
using Valtavex.Feedback.Client.Diagnostics;
using Valtavex.Feedback.Client.Drafts;
using Valtavex.Feedback.Core.Contracts;
using Valtavex.Feedback.Core.Models;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Feedback;

public sealed class FeedbackWindowTests
{
    private readonly string _store = Directory.CreateTempSubdirectory().FullName;
    private readonly string _drafts = Directory.CreateTempSubdirectory().FullName;

    [AvaloniaFact]
    public async Task Button_sends_each_kind_to_the_server_and_shows_the_receipt()
    {
        await using var server = await StandIn.StartAsync("http://127.0.0.1:0", "--FeedbackStore", _store);
        var button = HostButton(server.Urls.Single());
        var attachment = new FeedbackAttachment { FileName = "capture.png", ContentType = "image/png", Content = [1, 2, 3] };

        foreach (var kind in new[] { FeedbackKind.Bug, FeedbackKind.Idea, FeedbackKind.Experience })
        {
            var (window, vm) = Open(button, kind);
            Box(window, "Résumé court et clair").Text = $"Retour {kind} sur l'export CSV";
            Box(window, "Décrivez le plus précisément possible").Text = "L'export CSV s'arrête à la ligne 40.";
            if (kind == FeedbackKind.Bug)
            {
                Box(window, "1. …\n2. …").Text = "Importer puis exporter";
                Combo<ImpactOption>(window).SelectedItem = vm.ImpactOptions[2];
                Check(window, "Joindre les diagnostics").IsChecked = true;
                vm.Attachments.Add(attachment);
            }
            if (kind == FeedbackKind.Experience)
            {
                Combo<int>(window).SelectedItem = 4;
                Check(window, "Autoriser l'équipe").IsChecked = true;
                Box(window, "votre@adresse.example").Text = "vendeuse@exemple.fr";
            }

            Click(Button(window, "Envoyer le retour"));
            await vm.SubmitCommand.ExecutionTask!;

            var kept = Kept(vm.ReferenceText);
            Assert.True(vm.IsSent, vm.StatusMessage);
            Assert.True(Shows(window, kept.Receipt.PublicReference));
            Assert.Equal((kind, "Retour " + kind + " sur l'export CSV"), (kept.Submission.Kind, kept.Submission.Title));
            Assert.Equal(kind == FeedbackKind.Bug, kept.Submission.Diagnostics?.AppId == "miro-rix-tests");
            Assert.Equal(kind == FeedbackKind.Bug ? "AQID" : null, kept.Submission.Attachments.SingleOrDefault()?.ContentBase64);
            Assert.Equal(kind == FeedbackKind.Bug ? FeedbackImpact.Blocking : FeedbackImpact.Unspecified, kept.Submission.Impact);
            Assert.Equal(kind == FeedbackKind.Experience ? 4 : null, kept.Submission.Rating);
            Assert.Equal(kind == FeedbackKind.Experience ? "vendeuse@exemple.fr" : null, kept.Submission.ContactEmail);
            Click(Button(window, "Fermer"));
        }
        Assert.Equal(3, Directory.GetFiles(_store).Length);
    }

    [AvaloniaFact]
    public async Task A_title_too_short_is_refused_on_screen_and_nothing_is_sent()
    {
        await using var server = await StandIn.StartAsync("http://127.0.0.1:0", "--FeedbackStore", _store);
        var (window, vm) = Open(HostButton(server.Urls.Single()), FeedbackKind.Idea);
        Box(window, "Résumé court et clair").Text = "Export";
        Box(window, "Décrivez le plus précisément possible").Text = "Pouvoir exporter en Excel directement.";

        Click(Button(window, "Envoyer le retour"));
        await vm.SubmitCommand.ExecutionTask!;

        Assert.True(vm.IsEditing);
        Assert.True(Shows(window, "• Le titre doit contenir entre 10 et 120 caractères."));
        Assert.Empty(Directory.GetFiles(_store));
    }

    [AvaloniaFact]
    public async Task An_unreachable_server_keeps_the_draft_and_retry_sends_it()
    {
        var port = StandIn.ClosedPort();
        var (window, vm) = Open(HostButton($"http://127.0.0.1:{port}"), FeedbackKind.Idea);
        Box(window, "Résumé court et clair").Text = "Exporter les annonces en Excel";
        Box(window, "Décrivez le plus précisément possible").Text = "Pouvoir exporter en Excel directement.";

        Click(Button(window, "Envoyer le retour"));
        await vm.SubmitCommand.ExecutionTask!;

        Assert.True(vm.IsNetworkError);
        var draft = Assert.Single(await new LocalDraftStore("miro-rix-tests", _drafts).ListAsync());
        Assert.Equal("Exporter les annonces en Excel", draft.Title);

        await using var server = await StandIn.StartAsync($"http://127.0.0.1:{port}", "--FeedbackStore", _store);
        Click(Button(window, "Réessayer l'envoi"));
        await vm.RetryCommand.ExecutionTask!;

        Assert.True(vm.IsSent, vm.StatusMessage);
        Assert.Equal(draft.ClientRequestId, Kept(vm.ReferenceText).Submission.ClientRequestId);
        Assert.Empty(await new LocalDraftStore("miro-rix-tests", _drafts).ListAsync());
    }

    private FeedbackButton HostButton(string serverUrl)
    {
        var button = new FeedbackButton
        {
            Services = new FeedbackServices(
                new TestContext(),
                new FeedbackApiClient(new HttpClient { BaseAddress = new Uri(serverUrl + "/") }),
                new LocalDraftStore("miro-rix-tests", _drafts)),
        };
        new Window { Content = button }.Show();
        return button;
    }

    private static (FeedbackWindow Window, FeedbackFormViewModel Vm) Open(FeedbackButton button, FeedbackKind kind)
    {
        Click(button);
        Click(((MenuFlyout)button.Flyout!).Items.OfType<MenuItem>().ElementAt((int)kind));
        var window = ((Window)TopLevel.GetTopLevel(button)!).OwnedWindows.OfType<FeedbackWindow>().Single();
        var vm = (FeedbackFormViewModel)window.DataContext!;
        Assert.Equal(kind, vm.Kind);
        return (window, vm);
    }

    private KeptFeedback Kept(string reference) =>
        JsonSerializer.Deserialize<KeptFeedback>(File.ReadAllText(Path.Combine(_store, reference + ".json")), FeedbackJson.Options)!;

    private static CheckBox Check(Window w, string label) =>
        w.GetLogicalDescendants().OfType<CheckBox>().Single(c => ((string)c.Content!).StartsWith(label));

    private static ComboBox Combo<T>(Window w) =>
        w.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is IEnumerable<T>);

    private sealed class TestContext : IFeedbackContextProvider
    {
        public string AppId => "miro-rix-tests";
        public string AppVersion => "1.0.0";
        public ReleaseChannel ReleaseChannel => ReleaseChannel.Beta;
        public string? CurrentModule => "Annonces";
        public string AccentColor => "#F1641E";

        public Task<SafeDiagnostics> GetSafeDiagnosticsAsync(bool includeRedactedLog, CancellationToken ct = default) =>
            Task.FromResult(new SafeDiagnosticsProvider().Build(AppId, AppVersion, ReleaseChannel, CurrentModule!, includeRedactedLog));
    }
}
