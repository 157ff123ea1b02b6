/*
 * Builds an in-memory words index: a root MemoryCharIndex plus a per-character map listing every
 * MemoryCharIndex registered under that character.
 */
using System;
using System.Collections.Generic;

namespace CyvoRo.Utils.Performance
{
	[Serializable]
	public sealed class MemoryWordsIndex<T> : BasicWordsIndex<T, MemoryCharIndex<T>>
	{
		public MemoryWordsIndex()
		{
			_baseIndex = new MemoryCharIndex<T>();
			_charsPlaces = new Dictionary<char, List<MemoryCharIndex<T>>>();
		}

		protected MemoryCharIndex<T> GetBaseCharsIndex()
		{
			return _baseIndex;
		}

		protected void AddToCharsPlaces(char c, MemoryCharIndex<T> index)
		{
			List<MemoryCharIndex<T>> places;
			// The list is created the first time a character is seen; repeated registrations of
			// the same index are appended, not filtered.
			if (!_charsPlaces.TryGetValue(c, out places))
			{
				places = new List<MemoryCharIndex<T>>();
				_charsPlaces.Add(c, places);
			}
			places.Add(index);
		}

		protected IEnumerable<MemoryCharIndex<T>> GetCharPlaces(char c)
		{
			List<MemoryCharIndex<T>> places;
			if (_charsPlaces.TryGetValue(c, out places))
			{
				return places;
			}
			// Characters never registered return an empty sequence instead of null, so callers can
			// enumerate the result directly.
			return EmptyCollection<MemoryCharIndex<T>>.Get();
		}
	}
}
