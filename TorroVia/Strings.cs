using System;
using System.Collections;
using System.Collections.Specialized;

namespace TorroVia
{
	/// <summary>
	/// Provides facilities to manage a collection of System.String instances as a whole.
	/// </summary>
	public class Strings : StringCollection
	{
		private string _delimeter = "";

		/// <summary>
		/// Constructs a new Strings instance.
		/// </summary>
		public Strings() {}

		/// <summary>
		/// Gets or sets the System.String delimeter used to join and split the
		/// string collection when the IEnumerable/All property is managed.
		/// For example, if you set All = "one,two,three" with a delimeter of ','
		/// then the underlying string collection will contain three elements.
		/// Use All to get the string set back to delimeterized string.
		/// </summary>
		public string Delimeter{
			get {
				return _delimeter;
			}
			set {
                // Null is stored as an empty string, so All can read Length without a null check.
                if (value != null)
                {
                    _delimeter = value;
                }
                else
                {
                    _delimeter = "";
                }
            }
        }

		/// <summary>
		/// Gets or sets an entire delimeterized (ie.: ',' as delimeter) string
		/// of elements. Use the Delimeter to specify the delimeter.
		/// </summary>
		public string All {
			get {
				bool first = true;
				string tmp = "";

				foreach(string element in this)
				{
					if(first)
					{
						first = false;
					}
					else
					{
						tmp += _delimeter;
					}
					tmp += element;
				}

				return tmp;
			}

			set {
				this.Clear();
				int index = -1;
				string v = value;
				if(v != null)
				{
					if(v.Length > 0)
					{
						// With no delimiter, the whole input becomes one element.
						if(_delimeter.Length > 0)
						{
							while((index = v.IndexOf(_delimeter)) != -1)
							{
								string element = v.Substring(0, index);
								// Each element is trimmed, the last one too. Empty elements between
								// adjacent delimiters are kept.
								element = element.Trim();

								this.Add(element);

								if(index + _delimeter.Length < v.Length)
									v = v.Substring(index + _delimeter.Length, v.Length - (index + _delimeter.Length));
								else v = "";
							}

							// A trailing delimiter does not add an empty last element.
							if(v.Length > 0)
							{
								this.Add(v.Trim());
							}
						}
						else this.Add(v);
					}
				}
			}
		}

		/// <summary>
		/// Find is used to find a case insensitive occurrance of text within
		/// the collection. If the text parameter is found then the offset
		/// of the found text is returned. If the text is not found
		/// then a -1 is returned.
		/// </summary>
		public int Find(string text)
		{
			return Find(text, false);
		}

		/// <summary>
		/// Find is used to find a case sensitive or insensitive
		/// occurrance of text within the collection. If the text
		/// parameter is found then the offset of the found text
		/// is returned. If the text is not found then a -1 is returned.
		/// </summary>
		public int Find(string text, bool casesensitive)
		{
			bool found = false;
			int index = 0;

			foreach(string s in this)
			{
				if(casesensitive)
				{
					if(text.Equals(s))
					{
						found = true;
						break;
					}
				}
				else
				{
					// The ToLower calls use the current culture. A null element throws here.
					if(text.ToLower().Equals(s.ToLower()))
					{
						found = true;
						break;
					}
				}

				index++;
			}

			if(!found) index = -1;

			return index;
		}
    }

	/// <summary>
	/// The delegate of the ProgressEventHandler event.
	/// </summary>
	public delegate void ProgressEventHandler(
		object sender,
		ProgressEventArgs e);
}
