/*
 * Holds one incubation batch, with every field, counts and dates included, stored as a nullable
 * string. A blank Id makes the save routine create a new remote entry and fill in the Id it gets
 * back. Nothing here parses the fields, so whoever fills them sets the format.
 */
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;

namespace Privelor.Models
{
    public class Choca
    {
        public string? Id { get; set; }
        public string? Especie { get; set; }
        public string? DataInicial { get; set; }
        public string? DiasIncubacao { get; set; }
        public string? Nascimento { get; set; }

        public string? Ovoscopia { get; set; }

        public string? OvoscopiaEmbriaoMorto { get; set; }

        public string? OvoscopiaNaoGalados { get; set; }

        public string? DesligarGrade { get; set; }

        public string? TotalOvos { get; set; }

        public string? Nasceram { get; set; }

        public string? Morreram { get; set; }

        public string? Ajuda { get; set; }

        public string? Ferteis { get; set; }


    }
}
