/*
 * JSON request body: a list of submission records plus a message id.
 */
using System.Collections.Generic;

namespace VelmeVex.OptIn.SalesForce
{
    internal sealed class UserInformationRequestFormat
    {
        public List<UserInformation> Submission { get; set; }
        public string MessageGuid { get; set; }
    }
}
