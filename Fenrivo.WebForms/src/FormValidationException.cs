/*
 * An exception that carries the id of the form field that failed validation alongside the message.
 */
using System;

namespace Fenrivo.WebForms
{
    public class FormValidationException : Exception
    {
        public FormValidationException(string fieldId, string message)
            : base(message)
        {
            FieldId = fieldId;
        }

        public string FieldId { get; private set; }
    }
}
