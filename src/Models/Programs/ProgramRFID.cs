/*
 * Ties an RFID value and a user id to a program, identified by its Guid.
 */
using System;

namespace TalviVex.Models.Programs
{
    public class ProgramRFID
    {
        public Guid ProgramId { get; set; }
        public string RFID { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
    }
}
