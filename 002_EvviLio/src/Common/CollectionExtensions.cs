/*
 * Converts a NameValueCollection into a string dictionary, pairing each key with its indexer
 * value, which joins multiple values with commas.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace EvviLio.Common
{
   internal static class CollectionExtensions
   {
      public static IDictionary<string, string> ToDictionary( this NameValueCollection source )
      {
         return source.Cast<string>().Select( s => new { Key = s, Value = source[s] } ).ToDictionary( p => p.Key, p => p.Value );
      }
   }
}
