/*
 * A named tunnel, with a fresh Guid id for each instance.
 */
using System;

namespace VelmeVex.Model
{
    public class Tunnel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}
