/*
 * WorkflowStage runs from 1 to 7. ImportWorkflowMode skips 5 and 6, with Pricing at 7 and
 * QuantitySurvey at 8.
 */
namespace RenriRio.Core.Domain;

public enum WorkflowStage { ImportPackage = 1, DetectBoqs, ClassifyMep, ExtractItems, PriceItems, GenerateRfq, ExportFinalPackage }
public enum ImportWorkflowMode { BreakdownOnly, QuantitySurveyOnly, Combined, Breakdown, Complete, Pricing = 7, QuantitySurvey }
