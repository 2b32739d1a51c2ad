/*
 * Holds one step of a ratification process in view form, together with the display names of the
 * people on it, and casts explicitly both ways to and from the RatProcessStep entity. The step's
 * responsible list travels with it. Each cast builds a new list and casts every entry through the
 * responsible-list types' own operators, so the two objects never share that list. UsersBefore is
 * an array and is assigned by reference, so after a cast both objects point at the same array.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcStepView
    {
        /// <summary>
        /// Nullable here, although the cast to the entity needs an int; a missing Id becomes 0
        /// there.
        /// </summary>
        public int? Id { get; set; }

        public Guid? Uid { get; set; }

        public Guid? ProcUid { get; set; }

        public DateTime? DateAdd { get; set; }

        public Guid? AuthorUid { get; set; }

        public double? OrderFlow { get; set; }

        public string? Name { get; set; }

        public int? StateId { get; set; }

        public Guid? InitiatorUid { get; set; }

        public Guid? ResponsibleUid { get; set; }

        public int? BlockTypeId { get; set; }

        public string? Resolution { get; set; }

        public DateTime? DateClose { get; set; }

        public Guid? AcceptorUid { get; set; }

        public DateTime? DateRead { get; set; }

        public DateTime? DateEnd { get; set; }

        public int? TypeId { get; set; }

        public string? AuthorName { get; set; }

        public string? InitiatorName { get; set; }

        public string? ResponsibleName { get; set; }

        public string? AcceptorName { get; set; }

        public bool? WaitForAll { get; set; }

        public Guid[]? UsersBefore { get; set; }

        public bool? Iscontinued { get; set; }

        public Guid? ParentStepUid { get; set; }

        public string? StepTag { get; set; }

        public bool? IsLastStep { get; set; }

        public DateTime? DateStepReceived { get; set; }

        /// <summary>
        /// Starts as an empty list so that the cast to the entity can enumerate it even when no
        /// caller fills it. Setting it to null would make that cast throw.
        /// </summary>
        public List<RatProcessStepXtResponsiblelistView> StepResponsibleList { get; set; } = new List<RatProcessStepXtResponsiblelistView>();

        public bool? ToRatificationList { get; set; } // Метка о том что шаг создан в доп листе согласования маркетинга

        public Guid? ActualUserHandledUid { get; set; } // Юзер, который взял в работу документ

        public string? ActualUserHandledName { get; set; }

        public TimeSpan? TempTimeLeftToRespond { get; set; } // Временное поле для хранения оставшегося времени по регламенту ответа

        public TimeSpan? TempTimePassedFromBeginning { get; set; } // Временное поле для хранения срока выполнения

        public bool IsFromTemplate { get; set; }

        /// <summary>
        /// Builds a new entity field by field. AuthorName, InitiatorName, ResponsibleName,
        /// AcceptorName and ActualUserHandledName have no target on the entity, so a trip through
        /// the entity loses them.
        /// </summary>
        public static explicit operator RatProcessStep(RatProcStepView stepView)
        {
            var step = new RatProcessStep
            {
                Id = stepView.Id ?? default,
                Uid = stepView.Uid,
                ProcUid = stepView.ProcUid,
                AuthorUid = stepView.AuthorUid,
                AcceptorUid = stepView.AcceptorUid,
                InitiatorUid = stepView.InitiatorUid,
                ResponsibleUid = stepView.ResponsibleUid,
                DateAdd = stepView.DateAdd,
                DateClose = stepView.DateClose,
                DateRead = stepView.DateRead,
                DateEnd = stepView.DateEnd,
                Name = stepView.Name,
                Resolution = stepView.Resolution,
                TypeId = stepView.TypeId,
                StateId = stepView.StateId,
                BlockTypeId = stepView.BlockTypeId,
                OrderFlow = stepView.OrderFlow,
                WaitForAll = stepView.WaitForAll,
                Iscontinued = stepView.Iscontinued,
                UsersBefore = stepView.UsersBefore,
                ActualUserHandledUid = stepView.ActualUserHandledUid,
                DateStepReceived = stepView.DateStepReceived,
                IsLastStep = stepView.IsLastStep,
                ParentStepUid = stepView.ParentStepUid,
                StepTag = stepView.StepTag,
                TempTimeLeftToRespond = stepView.TempTimeLeftToRespond,
                TempTimePassedFromBeginning = stepView.TempTimePassedFromBeginning,
                ToRatificationList = stepView.ToRatificationList,
                RatProcessStepXtResponsiblelist = stepView.StepResponsibleList.Select(x => (RatProcessStepXtResponsiblelist)x).ToList(),
                IsFromTemplate = stepView.IsFromTemplate
            };

            return step;
        }

        /// <summary>
        /// Builds a view from an entity, leaving every display-name property null for callers to
        /// fill. The entity's responsible list is enumerated directly, so it must be non-null when
        /// this cast runs.
        /// </summary>
        public static explicit operator RatProcStepView(RatProcessStep s)
        {
            return new RatProcStepView
            {
                AcceptorUid = s.AcceptorUid,
                ActualUserHandledUid = s.ActualUserHandledUid,
                AuthorUid = s.AuthorUid,
                BlockTypeId = s.BlockTypeId,
                DateAdd = s.DateAdd,
                DateClose = s.DateClose,
                DateEnd = s.DateEnd,
                DateRead = s.DateRead,
                DateStepReceived = s.DateStepReceived,
                Id = s.Id,
                InitiatorUid = s.InitiatorUid,
                Iscontinued = s.Iscontinued,
                IsLastStep = s.IsLastStep,
                Name = s.Name,
                OrderFlow = s.OrderFlow,
                ParentStepUid = s.ParentStepUid,
                ProcUid = s.ProcUid,
                ResponsibleUid = s.ResponsibleUid,
                StateId = s.StateId,
                StepResponsibleList = s.RatProcessStepXtResponsiblelist.Select(x => (RatProcessStepXtResponsiblelistView)x).ToList(),
                StepTag = s.StepTag,
                TempTimeLeftToRespond = s.TempTimeLeftToRespond,
                TempTimePassedFromBeginning = s.TempTimePassedFromBeginning,
                ToRatificationList = s.ToRatificationList,
                TypeId = s.TypeId,
                Uid = s.Uid,
                UsersBefore = s.UsersBefore,
                WaitForAll = s.WaitForAll,
                IsFromTemplate = s.IsFromTemplate
            };
        }
    }
}
