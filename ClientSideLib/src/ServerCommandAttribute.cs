/*
 * Marker attribute that carries no data; only its presence on a target matters.
 */
using System;

namespace Tallatra
{
    public class ServerCommandAttribute : Attribute
    {
    }
}
