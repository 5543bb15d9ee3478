/*
 * Empty exception type with no members of its own, so callers can only tell it apart by its type.
 */
using System;

namespace Phx42.Exceptions
{
    public class NoInternetConnectionException : Exception
    {
    }
}
