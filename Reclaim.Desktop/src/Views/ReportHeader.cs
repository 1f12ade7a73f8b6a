namespace Reclaim.Desktop.Views;

/// <summary>
/// Wraps a saved report as three values, e.g. the app name, the data and the scope of the check,
/// for SaveReportAsync to write as JSON.
/// </summary>
internal sealed record ReportHeader<T1, T2, T3>(T1 App, T2 Data, T3 Scope);
