using System;

namespace VelmeVex.Model
{
    /// <summary>
    /// A script file run after authentication.
    /// </summary>
    public class AuthenticateScript
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
    }
}
