/*
 * Value-equality request keyed by the to and word strings, so it can be deduplicated in hashed
 * collections.
 */
using System;

namespace Evnelor.Translator.Services
{
	public class UnknownWordRequest : IEquatable<UnknownWordRequest>
	{
		public string to { get; set; }

		public string word { get; set; }

		public bool Equals(UnknownWordRequest other)
		{
			return other != null && other.to == to && other.word == word;
		}

		public override int GetHashCode()
		{
			int hashCode = (to == null ? 0 : to.GetHashCode());
			int hashCode2 = (word == null ? 0 : word.GetHashCode());
			// XOR gives swapped values the same hash, e.g. to "a"/word "b" and to "b"/word "a";
			// Equals still separates them.
			return hashCode ^ hashCode2;
		}
	}
}
