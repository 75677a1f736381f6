/*
 * Sends each analysis call to the primary analyzer first. If that call fails with a network, I/O,
 * data-format, cancellation or not-supported error, it repeats the same call with the same
 * arguments on the fallback analyzer. Every interface method goes through the shared Execute
 * helper. Besides the two analyzers, the only state is ContextProvider, which context analysis
 * updates to the analyzer it last ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenriRio.Core.Abstractions;
namespace RenriRio.Infrastructure.Import;
public sealed class FallbackBoqSemanticAnalyzer:IBoqSemanticAnalyzer{IBoqSemanticAnalyzer primaryAnalyzer,fallbackAnalyzer;public FallbackBoqSemanticAnalyzer(IBoqSemanticAnalyzer primary,IBoqSemanticAnalyzer fallback){primaryAnalyzer=primary;fallbackAnalyzer=fallback;ContextProvider=primaryAnalyzer.ContextProvider;}public string ContextProvider{get;private set;}
/// <summary>
/// Returns the fallback itself when there is no primary, so no wrapper is built; the constructor
/// reads primary.ContextProvider and could not take a null primary.
/// </summary>
public static IBoqSemanticAnalyzer Create(IBoqSemanticAnalyzer primary,IBoqSemanticAnalyzer fallback){return primary==null?fallback:new FallbackBoqSemanticAnalyzer(primary,fallback);}
/// <summary>
/// online() is called inside the try, so errors it throws before returning a task are caught too.
/// After a caught error the token is checked again, so a cancellation the caller requested
/// propagates instead of falling back. An OperationCanceledException not tied to this token, such
/// as a timeout, still falls back. Errors thrown by local, and exception types not listed here,
/// propagate to the caller.
/// </summary>
async static Task<T> Execute<T>(Func<Task<T>> online,Func<Task<T>> local,CancellationToken token){token.ThrowIfCancellationRequested();try{return await online().ConfigureAwait(false);}catch(Exception e)when(e is HttpRequestException||e is IOException||e is InvalidDataException||e is JsonException||e is OperationCanceledException||e is NotSupportedException){token.ThrowIfCancellationRequested();return await local().ConfigureAwait(false);}}
public Task<IReadOnlyList<BoqSemanticItem>> AnalyzeAsync(IReadOnlyList<BoqSemanticInput> items,CancellationToken token){return Execute(()=>primaryAnalyzer.AnalyzeAsync(items,token),()=>fallbackAnalyzer.AnalyzeAsync(items,token),token);}
/// <summary>
/// ContextProvider is set just before each analyzer starts, so after a fallback it names the
/// fallback analyzer rather than the primary.
/// </summary>
public Task<IReadOnlyList<BoqContextResult>> AnalyzeContextAsync(IReadOnlyList<BoqContextInput> items,CancellationToken token){return Execute(async()=>{ContextProvider=primaryAnalyzer.ContextProvider;return await primaryAnalyzer.AnalyzeContextAsync(items,token);},async()=>{ContextProvider=fallbackAnalyzer.ContextProvider;return await fallbackAnalyzer.AnalyzeContextAsync(items,token);},token);}
public Task<IReadOnlyList<SourcePartitionSemanticResult>> InterpretSourcePartitionsAsync(IReadOnlyList<SourcePartitionSemanticInput> items,CancellationToken token){return Execute(()=>primaryAnalyzer.InterpretSourcePartitionsAsync(items,token),()=>fallbackAnalyzer.InterpretSourcePartitionsAsync(items,token),token);}
public Task<IReadOnlyList<CompanyPlacementResult>> PlanCompanyPlacementAsync(IReadOnlyList<CompanyPlacementInput> items,string catalog,CancellationToken token){return Execute(()=>primaryAnalyzer.PlanCompanyPlacementAsync(items,catalog,token),()=>fallbackAnalyzer.PlanCompanyPlacementAsync(items,catalog,token),token);}
public Task<IReadOnlyList<HierarchyResult>> PlanHierarchyAsync(IReadOnlyList<HierarchyInput> items,string catalog,CancellationToken token){return Execute(()=>primaryAnalyzer.PlanHierarchyAsync(items,catalog,token),()=>fallbackAnalyzer.PlanHierarchyAsync(items,catalog,token),token);}
public Task<IReadOnlyList<BoqEquivalenceResult>> CompareAsync(IReadOnlyList<BoqEquivalenceInput> items,CancellationToken token){return Execute(()=>primaryAnalyzer.CompareAsync(items,token),()=>fallbackAnalyzer.CompareAsync(items,token),token);}
public Task<TenderScopeRecommendation> RecommendScopeAsync(TenderScopeInput input,CancellationToken token){return Execute(()=>primaryAnalyzer.RecommendScopeAsync(input,token),()=>fallbackAnalyzer.RecommendScopeAsync(input,token),token);}
public Task<IReadOnlyList<TemplateHeaderResult>> AnalyzeHeadersAsync(IReadOnlyList<TemplateHeaderInput> items,CancellationToken token){return Execute(()=>primaryAnalyzer.AnalyzeHeadersAsync(items,token),()=>fallbackAnalyzer.AnalyzeHeadersAsync(items,token),token);}}
