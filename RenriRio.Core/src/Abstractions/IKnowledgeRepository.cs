/*
 * Exposes knowledge items and aliases, with lookup by id and a language-aware text search capped
 * by a limit, twelve by default.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IKnowledgeRepository
{
    IReadOnlyList<KnowledgeItem> Items { get; }
    IReadOnlyList<KnowledgeAlias> Aliases { get; }
    KnowledgeItem? FindById(string id);
    IReadOnlyList<KnowledgeItem> Search(string query, AppLanguage language, int limit = 12);
}
