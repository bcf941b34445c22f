/*
 * Named template holding a required title pattern and optional description and tag patterns.
 */
namespace MiroRix.Domain.Entities;

public class Template : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string TitlePattern { get; set; } = string.Empty;
    public string? DescriptionPattern { get; set; }
    public string? TagsPattern { get; set; }
}
