/*
 * The languages the game shows: the source language first, then the two translated ones in the
 * order of Translator.Tokens and of each translation pair.
 */
namespace Engine;

/// <summary>A display language; Translate returns the source text for Ja.</summary>
public enum Lang { Ja = 0, En, Zh }
