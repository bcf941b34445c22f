/*
 * Immutable rows for the dashboard's priority and recent-change lists.
 */
namespace MiroRix.Desktop.ViewModels;

public record DashboardPriority(int Id, string Title, string Reason, string Score);

public record DashboardActivity(string Title, string Detail, string Date);
