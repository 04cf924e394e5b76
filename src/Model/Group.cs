/*
 * A named group, with a fresh Guid id for each instance.
 */
using System;

namespace VelmeVex.Model
{
    public class Group
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}
