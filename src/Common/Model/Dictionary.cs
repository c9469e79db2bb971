/*
 * Loads a word list stored as a gzip-compressed embedded resource, decompressing it once to a file
 * under ./Dictionaries.Uncompr and keeping that file open as a shared stream.
 * LoadDictionaryIfNeeded must run before ContainsWord: it opens the stream, reads the first line
 * as XML letter metadata, and builds per-letter tiles with points plus a vowel ratio. ContainsWord
 * then binary-searches the stream by byte offset, resyncing to the next line start after each seek
 * and comparing with MyStringComparer, so word lines must be sorted in that comparer's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DoDaWord.Common.IO;

using System.IO;
using System.Xml;
using System.IO.Compression;

namespace DoDaWord.Common.Model
{
	public class Dictionary : IDisposable
	{
		public const string STR_SWEDISH = "Swedish";
		public const string STR_ENGLISH = "English";
		public const string STR_GERMAN = "German";
		public const string STR_SPANISH = "Spanish";

		public static string[] DictionaryNames
		{
			get
			{
				string[] names = new string[] { STR_ENGLISH, STR_GERMAN, STR_SPANISH, STR_SWEDISH };
				return names;
			}
		}
		public Dictionary ()
		{
		}


		/// <summary>
		/// Deletes every file in the decompressed folder, not only the current language's, so at
		/// most one decompressed dictionary is kept at a time.
		/// </summary>
		public void DeleteDecompressedDictionaries()
		{
			string path = Path.GetDirectoryName(GetDecompressedDictionaryPathName());
			if (DoDaWord.Common.IO.Directory.Exists(path))
			{
				string[] files = DoDaWord.Common.IO.Directory.GetFiles(path);
				foreach (var file in files)
				{
					DoDaWord.Common.IO.File.Delete(file);
				}
			}
		}


		/// <summary>
		/// When the current language's file is missing, the folder is cleared and the resource
		/// decompressed afresh; both paths come from DictionaryName, so it must be set first.
		/// </summary>
		private void CreateDecompressedDictionaryIfItDoesntExist(string dictionaryName)
		{
			if (!DoDaWord.Common.IO.File.Exists(GetDecompressedDictionaryPathName()))
			{
				DeleteDecompressedDictionaries();
				DecompressDictionaryFile();
			}
		}


		private string GetDecompressedDictionaryPathName()
		{
			return Path.Combine(@"./Dictionaries.Uncompr", DictionaryName + ".Dictionary");
		}

		private Stream GetCompressedDictionaryResourceStream()
		{
			return Utils.GetManifestResourceStream("DoDaWord.Dictionaries." + DictionaryName + ".Dictionary.compr");
		}

		/// <summary>
		/// Copies the decompressed resource into the file in 10000-byte chunks until Read returns
		/// zero; FileMode.Create overwrites any existing file.
		/// </summary>
		private void DecompressDictionaryFile()
		{
			try {
				string path = Path.GetDirectoryName(GetDecompressedDictionaryPathName());
				if (!DoDaWord.Common.IO.Directory.Exists(path))
				{
					DoDaWord.Common.IO.Directory.CreateDirectory(path);
				}
				using (Stream writefs = new DoDaWord.Common.IO.FileStream(GetDecompressedDictionaryPathName(), DoDaWord.Common.IO.FileMode.Create))
				{ 
					using (var gzStream = GetCompressedDictionaryResourceStream())
					{
						using (Stream s = new GZipStream(gzStream, CompressionMode.Decompress))
						{
							byte[] buffer = new byte[10000];
							int byteCount = 0;
							while ((byteCount = s.Read(buffer, 0, buffer.Length)) > 0)
							{
								writefs.Write(buffer, 0, byteCount);
							}
						}
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}




		/// <summary>
		/// Lowercase letter to count, filled from metadata; Add throws if two entries lower-case to
		/// the same character.
		/// </summary>
		private Dictionary<char, int> _lcLettersToCount = new Dictionary<char, int>();
		public Dictionary<char,Tile> LettersToTiles { get; } = new Dictionary<char,Tile>();

		public Random Random = new Random();
		public string DictionaryName { get; private set; } = STR_ENGLISH;
		private MyStringComparer _stringComparer = new MyStringComparer();
		private int _letterCount;
		private int _maxCount;

		public void LoadDictionaryIfNeeded(string dictionaryName)
		{
			// Reloads when the language changes or nothing is open yet; counts are reset so tiles
			// reflect only the new metadata.
			if (DictionaryName != dictionaryName || _dictionaryStream == null)
			{
				DictionaryName = dictionaryName;
				_lcLettersToCount.Clear();
				_letterCount = 0;
				_maxCount = 0;

				if (_dictionaryStream != null)
				{
					_dictionaryStream.Dispose();
					_dictionaryStream = null;
				}

				CreateDecompressedDictionaryIfItDoesntExist(dictionaryName);
				_dictionaryStream = new DoDaWord.Common.IO.FileStream(GetDecompressedDictionaryPathName(), DoDaWord.Common.IO.FileMode.Open);

				// The reader is left undisposed, since disposing a StreamReader closes the stream
				// that ContainsWord later seeks in.
				StreamReader reader = new StreamReader(_dictionaryStream, Encoding.UTF8);
				LoadDictionaryMetadata(reader);
			}
		}

		public double VowelRatio { get; private set; }

		/// <summary>
		/// Metadata is a single line of l elements whose n attribute is a character code as an
		/// integer and whose c attribute is that letter's count.
		/// </summary>
		private void LoadDictionaryMetadata(TextReader textReader)
		{
			string line = textReader.ReadLine();

			_letterCount = 0;
			_maxCount = 0;
			using (XmlReader reader = XmlReader.Create(new StringReader(line)))
			{
				while (reader.ReadToFollowing("l"))
				{
					reader.MoveToAttribute("n");
					char n = (char)Convert.ToInt32(reader.Value);

					reader.MoveToAttribute("c");
					int count = Convert.ToInt32(reader.Value);

					_letterCount += count;

					_lcLettersToCount.Add(Char.ToLower(n), count);
                    _maxCount = Math.Max(_maxCount, count);
                }
            }

			LettersToTiles.Clear();
			foreach (var entry in _lcLettersToCount)
			{
				// Points are the largest count divided by this letter's count, rounded and capped
				// at 10; with a maximum of 900, a count of 100 gives 9, a count of 50 gives 18 and
				// so 10, and the most common letter gets 1.
				int points = Math.Min(10,(int)Math.Round((double)_maxCount / (double)(_lcLettersToCount[entry.Key])));

				LettersToTiles[entry.Key] = new Tile {	TileType = Tile.TileTypes.CHAR,
														LcLetter = entry.Key.ToString().ToLower(),
														Points = points,
														LetterCount = _lcLettersToCount[entry.Key] };

			}

			// Fraction of all counted letters that Tile.IsVowel accepts.
			VowelRatio = (double)LettersToTiles.Values.Sum(x => x.IsVowel() ? x.LetterCount : 0) / (double)_letterCount;
        }




		/// <summary>
		/// Returns the word when found and an empty string otherwise; the stream is null until
		/// LoadDictionaryIfNeeded has run.
		/// </summary>
		public string ContainsWord(string lcInWord)
		{
			return ContainsWordHelper(lcInWord, 0, _dictionaryStream.Length - 1);
		}

		private string ContainsWordHelper(string inWord, Int64 min, Int64 max)
		{
			// A range of one byte or less holds no further line start, so the search ends as not
			// found.
			if (max - min <= 1)
			{
				return "";
			}

			// For example min 0 and max 1001 give mid 500.
			Int64 mid = min + (max - min) / 2;

			// If you've found a line then break.
			//
			_dictionaryStream.Seek(mid, SeekOrigin.Begin);
			bool keepGoing = true;

			bool done = false;
			// Skips the rest of whatever line mid landed in, so the read starts on a full line;
			// reaching end of stream means not found.
			while (keepGoing & !done)
			{
				int inByte = _dictionaryStream.ReadByte();
				if (inByte == -1)
				{
					keepGoing = false;
				}

				if (inByte == '\n')
				{
					done = true;
				}
			}

			string line = null;
			if (keepGoing)
			{
				const int MaxLetters = 100;
				byte[] bytes = new byte[MaxLetters];
				int bytesRead = 0;

				// Gathers bytes up to the next newline and decodes them as UTF-8; a final line
				// with no trailing newline ends the loop with keepGoing false and is reported as
				// not found.
				do
				{
					int inByte = _dictionaryStream.ReadByte();
					if (inByte == -1)
					{
						keepGoing = false;
					}
					else if (inByte != '\n')
					{
						bytes[bytesRead++] = (byte)inByte;
					}
					else
					{
						line = Encoding.UTF8.GetString(bytes, 0, bytesRead);
					}
				} while (keepGoing && line == null);


				if (keepGoing)
				{
					int result = _stringComparer.Compare(inWord, line);
					// Mid, not mid plus one, becomes the new bound, because the compared line
					// begins after mid.
					if (result > 0)
					{
						return ContainsWordHelper(inWord, mid, max);
					}
					else if (result < 0)
					{
						return ContainsWordHelper(inWord, min, mid);
					}
					else if (result == 0)
					{
						return inWord;
					}
				}
			}


			return "";
		}


		private static char[] _s_splitChars = new char[] { ';'};

		private enum Utf8ParseState { PARSING_CHAR, PARSING_CR, PARSING_LF };


		/// <summary>
		/// Clearing the field means a later LoadDictionaryIfNeeded reopens the file even for the
		/// same language.
		/// </summary>
		public void Dispose()
		{
			if (_dictionaryStream != null)
			{
				_dictionaryStream.Dispose();
				_dictionaryStream = null;
			}
		}

		Stream _dictionaryStream;
	}
}
