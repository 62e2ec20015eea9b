/*
 * Holds a cloud backup user's identifier and email address.
 */
using System;

namespace ZenviTix.WebShell
{
    internal sealed record CloudUser(Guid Id, string Email);
}
