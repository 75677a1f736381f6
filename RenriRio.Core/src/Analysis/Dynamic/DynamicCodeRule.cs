/*
 * Holds one rule: a decimal Value in a given Unit for a Parameter, with string key-value
 * Conditions and a Priority.
 */
using System.Text.Json.Serialization;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Active defaults to true; SourceReference is a free-form string.
/// </summary>
public sealed record DynamicCodeRule(
    string Id,
    string Family,
    string System,
    string Parameter,
    decimal Value,
    string Unit,
    Dictionary<string, string> Conditions,
    DynamicRulePriority Priority,
    string SourceReference,
    bool Active = true);
