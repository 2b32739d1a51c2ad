/*
 * Builds the execution report for one document. The constructor copies the header fields from the
 * letter, taking the incoming number and date from its most recent receive mark. It then flattens
 * the document's actions into one list in depth-first order, where each action is followed by its
 * descendants and carries a hierarchical number such as "1.", "1.1." or "2.".
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Отчет об исполнении по документу
    /// </summary>
    public class DocActionsReport : IReportTemplateData
    {
        /// <summary>
        /// This is a lazy ordered query, not a stored list, so every Where in the recursion
        /// enumerates it and sorts it again; the sort by start date is what numbers siblings in
        /// chronological order.
        /// </summary>
        private readonly IEnumerable<DocVersionActionView> _actions;

        /// <summary>
        /// Идентификатор документа.
        /// </summary>
        [TemplateValue]
        public int DocId { get; set; }

        /// <summary>
        /// Название документа.
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string DocName { get; set; }

        /// <summary>
        /// Отправитель
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string DocSender { get; set; }

        /// <summary>
        /// Исходящий номер
        /// </summary>
        [TemplateValue]
        public string DocNumOut { get; set; }

        /// <summary>
        /// Входящий номер.
        /// </summary>
        [TemplateValue]
        public string DocNumIn { get; set; }

        /// <summary>
        /// Исходящая дата
        /// </summary>
        [TemplateValue]
        public string DocDateOut { get; set; }

        /// <summary>
        /// Входящая дата.
        /// </summary>
        [TemplateValue]
        public string DocDateIn { get; set; }

        /// <summary>
        /// Классифицирующая строка для QR кода
        /// </summary>
        [TemplateValue]
        public string QrString => $"{DocName} ({DocNumOut}, {DocNumIn});";

        /// <summary>
        /// Автор отчета
        /// </summary>
        [TemplateValue]
        public string CurrentUserName { get; set; }

        /// <summary>
        /// Дата формирования отчета
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime ReportCreationDate
		{
			get
			{
				// This is read fresh on every access, so it gives the time at which the template
				// is rendered.
				return DateTime.Now;
			}
		}
		
		/// <summary>
		/// Дерево поручений.
		/// </summary>
		[TemplateValue(IsRequired = true)]
		public IEnumerable<DocAction> Tree { get; set; }

		/// <param name="docLetter">Письмо.</param>
		/// <param name="actions">Список поручений.</param>
		/// <param name="currentUser">Имя автора.</param>
		public DocActionsReport(DocLetterView docLetter, IEnumerable<DocVersionActionView> actions, string currentUser)
        {
            CurrentUserName = currentUser;

            DocId = docLetter.Id.GetValueOrDefault();
            DocName = docLetter.Subject;
            // The sender must be non-null here; a null organisation or employee name is
            // concatenated as empty text.
            DocSender = docLetter.Sender.OrgName + " (" + docLetter.Sender.EmployeeName + ")";
            DocNumOut = docLetter.NumberSend;
            // When there are several receive marks, the one with the latest receive date supplies
            // the number; with none, the number is empty.
            DocNumIn = docLetter.ReceiveMarks != null && docLetter.ReceiveMarks.Any() ?
                docLetter.ReceiveMarks.OrderByDescending(x => x.DateReceive).First().NumberReceive :
                string.Empty;
            // A missing send date becomes the default date and is printed in the current culture's
            // short date format.
            DocDateOut = docLetter.DateSend.GetValueOrDefault().ToShortDateString();
            // The date comes from the same latest receive mark as the number above; with no marks
            // the text "-дата-" is used instead.
            DocDateIn = docLetter.ReceiveMarks != null && docLetter.ReceiveMarks.Any() ?
                docLetter.ReceiveMarks.OrderByDescending(x => x.DateReceive).First().DateReceive.GetValueOrDefault().ToShortDateString() :
                "-дата-";

            // OrderBy is stable, so actions with equal start dates keep the order in which they
            // were supplied.
            _actions = actions.OrderBy(x => x.DateBegin);
            Tree = new List<DocAction>();
            // Roots are actions with no parent or a parent id of zero or below. The cast works
            // because Tree was just given a List. An action whose parent chain never reaches a
            // root is not added to the tree.
            AddRecursively(Tree as List<DocAction>, _actions.Where(x => x.ParentActionId == null || x.ParentActionId <= 0).ToArray(), "");
        }

        /// <summary>
        /// Метод добавления потомков поручений.
        /// </summary>
        /// <param name="actionsTree">Дерево поручений.</param>
        /// <param name="actionList">Список поручений.</param>
        /// <param name="prefix">Префикс.</param>
        private void AddRecursively(List<DocAction> actionsTree, DocVersionActionView[] actionList, string prefix)
        {
            // Pre-order walk: for roots A and B where A has child C, the output is A "1.", C
            // "1.1.", B "2.". Children are found by rescanning every action, so the cost grows
            // with the number of actions times the number of tree nodes.
            for (var j = 0; j < actionList.Length; j++)
            {
                var action = actionList[j];
                var pref = $"{prefix}{j + 1}.";
                actionsTree.Add(new DocAction(action, pref));
                AddRecursively(actionsTree, _actions.Where(x => x.ParentActionId == action.Id).ToArray(), pref);
            }
        }
    }
}
