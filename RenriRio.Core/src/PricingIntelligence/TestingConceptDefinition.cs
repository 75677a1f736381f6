/*
 * Declares a testing concept: its operation, families and matching pattern.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.PricingIntelligence;
public sealed record TestingConceptDefinition(string Id,string Name,string Operation,string[] Families,string Pattern);
