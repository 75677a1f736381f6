/*
 * Optional filters that narrow breakdown sources by discipline, stage, system and scope text; null
 * or empty means no filter.
 */
namespace RenriRio.Core.Domain;

public sealed record BreakdownSourceFilters
{
    public MepDiscipline? Discipline { get; init; }
    public WorkStage? Stage { get; init; }
    public string System { get; init; } = "";
    public string Scope { get; init; } = "";

    /// <summary>
    /// IsEmpty is derived from the other properties, so it is left out of JSON.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Discipline is null && Stage is null && System.Length == 0 && Scope.Length == 0;
}
