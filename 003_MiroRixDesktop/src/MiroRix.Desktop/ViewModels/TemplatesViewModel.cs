/*
 * Backs a template editor. Templates are loaded from the repository, and selecting one copies its
 * four fields into editable strings. Save then either adds a new template or writes the edits back
 * to the selected one. Every save or delete ends by reloading the whole list, so the collection
 * matches the repository after each command. A null SelectedTemplate means the form is in create
 * mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

public partial class TemplatesViewModel : ViewModelBase
{
    private readonly ITemplateRepository _repository;

    public ObservableCollection<Template> Templates { get; } = new();

    [ObservableProperty] private Template? _selectedTemplate;
    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editTitlePattern = string.Empty;
    [ObservableProperty] private string _editDescriptionPattern = string.Empty;
    [ObservableProperty] private string _editTagsPattern = string.Empty;
    [ObservableProperty] private string? _statusMessage;

    public TemplatesViewModel(ITemplateRepository repository)
    {
        _repository = repository;
        // The task is discarded, so the constructor returns before the list is filled. Templates
        // starts empty and fills once GetAllAsync completes.
        _ = ReloadAsync();
    }

    /// <summary>
    /// Runs only when the selection actually changes. A null selection clears all four edit fields.
    /// </summary>
    partial void OnSelectedTemplateChanged(Template? value)
    {
        EditName = value?.Name ?? string.Empty;
        EditTitlePattern = value?.TitlePattern ?? string.Empty;
        EditDescriptionPattern = value?.DescriptionPattern ?? string.Empty;
        EditTagsPattern = value?.TagsPattern ?? string.Empty;
    }

    [RelayCommand]
    private void NewTemplate()
    {
        // If SelectedTemplate was already null, the change hook does not run, which is why the
        // fields are also cleared explicitly below.
        SelectedTemplate = null;
        EditName = string.Empty;
        EditTitlePattern = string.Empty;
        EditDescriptionPattern = string.Empty;
        EditTagsPattern = string.Empty;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A blank or whitespace name stops the save with a message, and nothing is written or
        // reloaded.
        if (string.IsNullOrWhiteSpace(EditName))
        {
            StatusMessage = "Le nom du template est obligatoire.";
            return;
        }

        if (SelectedTemplate is null)
        {
            await _repository.AddAsync(new Template
            {
                Name = EditName,
                TitlePattern = EditTitlePattern,
                DescriptionPattern = EditDescriptionPattern,
                TagsPattern = EditTagsPattern
            });
            StatusMessage = "Template créé.";
        }
        else
        {
            // The edits are written onto the selected object itself before UpdateAsync, so that
            // object holds them even if the update call throws.
            SelectedTemplate.Name = EditName;
            SelectedTemplate.TitlePattern = EditTitlePattern;
            SelectedTemplate.DescriptionPattern = EditDescriptionPattern;
            SelectedTemplate.TagsPattern = EditTagsPattern;
            await _repository.UpdateAsync(SelectedTemplate);
            StatusMessage = "Template mis à jour.";
        }

        await ReloadAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedTemplate is null) return;
        await _repository.DeleteAsync(SelectedTemplate.Id);
        // Clearing the selection puts the form back in create mode, so the next Save adds a new
        // template instead of updating the deleted id.
        NewTemplate();
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var templates = await _repository.GetAllAsync();
        Templates.Clear();
        foreach (var template in templates) Templates.Add(template);
    }
}
