/*
 * Turns one action on a document version into a row of display text and dates for a report. Names
 * and comments are copied from the view, while the author and type columns are composed from ids
 * and flags. The dates carry a day-and-time format.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    public class DocAction
    {
        [TemplateValue]
        public string? Number { get; set; }

        [TemplateValue(IsRequired = true)]
        public string Author { get; set; } = null!;

        [TemplateValue(IsRequired = true)]
        public string Responsible { get; set; } = null!;

        [TemplateValue]
        public string? Acceptor { get; set; }

        [TemplateValue(IsRequired = true)]
        public string Type { get; set; } = null!;

        [TemplateValue(IsRequired = true, Format = "dd.MM.yyyy HH:mm:ss")]
        public DateTime? DateRecived { get; set; } = null!;

        [TemplateValue(Format = "dd.MM.yyyy HH:mm:ss")]
        public DateTime? DateRead { get; set; } = null!;

        [TemplateValue(Format = "dd.MM.yyyy HH:mm:ss")]
        public DateTime? DateEnd { get; set; } = null!;

        [TemplateValue(Format = "dd.MM.yyyy HH:mm:ss")]
        public DateTime? DateDone { get; set; } = null!;

        [TemplateValue(Format = "dd.MM.yyyy HH:mm:ss")]
        public DateTime? DateReady { get; set; } = null!;

        [TemplateValue]
        public string? Comment { get; set; }

        [TemplateValue]
        public string? CommentReady { get; set; }

        public DocAction(DocVersionActionView action, string number)
        {
            Number = number;
            // The initiator is shown first; when the initiator's uid differs from the author's, a
            // new line names the author who created the action, e.g. initiator A with author B
            // gives "A\n(Создал: B)".
            Author = action.InitiatorName + (action.InitiatorUid != action.AuthorUid ? $"\n(Создал: {action.AuthorName})" : "");
            Responsible = action.ResponsibleName;
            Acceptor = action.AcceptorName;
            var controlType = "";
            // ControlTypeId 1 marks the action as under control, and a nonzero ResponsibleTypeId
            // marks the person as responsible for the result; both flags give the combined suffix,
            // one flag its own suffix, and neither leaves the suffix empty.
            if (action.ControlTypeId == 1 && action.ResponsibleTypeId != 0)
            {
                controlType += " (на контроле, назначен(-а) ответственным(-ой) за результат)";
            }
            else if (action.ControlTypeId == 1 && action.ResponsibleTypeId == 0)
            {
                controlType += " (на контроле)";
            }
            else if (action.ControlTypeId != 1 && action.ResponsibleTypeId != 0)
            {
                controlType += " (назначен(-а) ответственным(-ой) за результат)";
            }
            // The track type's description is used only for an id defined in ActionControlType;
            // otherwise the null concatenates as empty, so Type is the suffix alone, e.g. " (на
            // контроле)" with its leading space, or "".
            Type = (Enum.IsDefined(typeof(ActionControlType), action.TrackTypeId) ? (Enum.ToObject(typeof(ActionControlType), action.TrackTypeId) as Enum)?.GetEnumDescription() : null) + controlType;
            // The received date is the action's begin date.
            DateRecived = action.DateBegin;
            DateRead = action.DateRead;
            DateEnd = action.DateEnd;
            DateDone = action.DateDone;
            DateReady = action.DateReady;
            Comment = action.Comment;
            CommentReady = action.CommentReady;
        }
    }
}
