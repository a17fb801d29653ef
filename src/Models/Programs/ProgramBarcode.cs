/*
 * Ties a barcode and a user id to a program, identified by its Guid.
 */
using System;

namespace TalviVex.Models.Programs
{
    public class ProgramBarcode
    {
        public Guid ProgramId { get; set; }
        public string Barcode { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
    }
}
