/*
 * English is 0 and so is the default language value; Arabic is 1.
 */
namespace RenriRio.Core.Domain;

public enum AppLanguage { English, Arabic }
