/*
 * Enumerates four update message tones: information, success, warning and error.
 */
using RenriRio.Core;

namespace RenriRio.Updates.Presentation;

public enum UpdateMessageTone { Information, Success, Warning, Error }
