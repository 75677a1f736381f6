/*
 * Holds bilingual text, where Get returns Arabic only for AppLanguage.Arabic and English for any
 * other language, plus weighted knowledge-item aliases.
 */
namespace RenriRio.Core.Domain;

public sealed record LocalizedText(string English, string Arabic)
{
    public string Get(AppLanguage language) => language == AppLanguage.Arabic ? Arabic : English;
}

public sealed record KnowledgeAlias(string KnowledgeItemId, string Text, string Language, int Weight = 100);
