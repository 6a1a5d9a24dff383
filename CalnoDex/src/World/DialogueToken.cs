/*
 * Builds dialogue control tokens from JSON, turning the "type" string into a kind and defaulting
 * absent numeric fields to zero.
 */
using System;
using System.Text.Json;

namespace CalnoDex.World;

public readonly record struct DialogueToken(DialogueTokenKind Kind, int Offset,
	int Ticks = 0, int ConfirmedTicks = 0, int TimeoutChoice = 0)
{
	public static DialogueToken Load(JsonElement source)
	{
		// The "type" and "offset" properties are required, since GetProperty throws when either is
		// missing.
		DialogueTokenKind kind = ParseKind(source.GetProperty("type").GetString()!);
		int offset = source.GetProperty("offset").GetInt32();
		// Rate and CharacterDelay read their number from "value", and every other kind reads
		// "ticks"; both end up in Ticks.
		bool hasValue = kind == DialogueTokenKind.Rate ||
			kind == DialogueTokenKind.CharacterDelay;
		return new DialogueToken(kind, offset,
			source.TryGetProperty(hasValue ? "value" : "ticks", out JsonElement value) ? value.GetInt32() : 0,
			source.TryGetProperty("confirmed_ticks", out JsonElement confirmed) ? confirmed.GetInt32() : 0,
			source.TryGetProperty("timeout_choice", out JsonElement timeout) ? timeout.GetInt32() : 0);
	}

	/// <summary>
	/// Any unlisted name throws, so Load never yields a token with an unknown kind.
	/// </summary>
	public static DialogueTokenKind ParseKind(string name) => name switch
	{
		"page" => DialogueTokenKind.Page,
		"pause" => DialogueTokenKind.Pause,
		"confirm_window" => DialogueTokenKind.ConfirmWindow,
		"auto_close" => DialogueTokenKind.AutoClose,
		"confirm_pause" => DialogueTokenKind.ConfirmPause,
		"rate" => DialogueTokenKind.Rate,
		"character_delay" => DialogueTokenKind.CharacterDelay,
		_ => throw new ArgumentException("Unbound dialogue control: " + name),
	};
}
