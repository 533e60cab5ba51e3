/*
 * Adds a take-until-failure operator for sequences.
 */
namespace SoundFingerprinting.Alsavio.Tools
{
    using System;
    using System.Collections.Generic;

    public static class EnumerableExtensions
    {
        public static IEnumerable<T> WhileTrue<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            foreach (T element in source)
            {   
                // Yielding before testing keeps the failing element: for 1,2,3,4 with x < 3 the
                // output is 1,2,3.
                yield return element;

                if (!predicate(element))
                {
                    break;
                }
            }
        }
    }
}
