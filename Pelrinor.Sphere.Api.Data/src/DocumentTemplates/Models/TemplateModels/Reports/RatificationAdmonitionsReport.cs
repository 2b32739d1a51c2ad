/*
 * Builds the admonitions report for one ratification process. The constructor takes the process,
 * its steps, at most one linked letter or contract and the admonitions, and fills header fields: a
 * file title, counteragent text, dates and contract price details. When a letter is given it wins
 * for the title and number, and its counteragent text replaces the contract's. Each admonition
 * becomes a RatAdmonitionReport row with its type and state ids turned into descriptions.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    public class RatificationAdmonitionsReport : IReportTemplateData
    {
        [TemplateValue(IsRequired = true)]
        public string ProcessName { get; set; } = null!;
        [TemplateValue(IsRequired = true)]
        public string FileName { get; set; } = null!;
        [TemplateValue(IsRequired = true)]
        public string AutorName { get; set; } = null!;
        [TemplateValue(IsRequired = false)]
        public string? Counteragent { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? Number { get; set; }
        [TemplateValue(IsRequired = false)]
        public DateTime AddDate { get; set; }
        [TemplateValue(IsRequired = false)]
        public DateTime EndDate { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? ContractPrice { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? ContractDate { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? OneCNumber { get; set; }
        [TemplateValue(IsRequired = false)]
        public string? OrderNumber { get; set; }
        [TemplateValue(IsRequired = true)]
        public string CurrentUserName { get; set; } = null!;
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime ReportCreationDate => DateTime.Now;

        [TemplateValue]
        public IEnumerable<RatAdmonitionReport> Admonitions { get; set; } = null!;


        /// <summary>
        /// Callers pass a letter, a contract or neither; the DisallowNull arguments are
        /// dereferenced without checks.
        /// </summary>
        public RatificationAdmonitionsReport([DisallowNull] RatProcView process, [DisallowNull] IEnumerable<RatProcStepView> steps, [AllowNull] DocLetterView processLetter, [AllowNull] DocContractView processContract, [DisallowNull] IEnumerable<RatProcessAdmonition> admonitions, [DisallowNull] string currentUserName)
        {
            CurrentUserName = currentUserName;
            ProcessName = process.Name;
            // Title format is "<subtype description> №<number>: <name>", from the letter if
            // present, else from the contract, else an empty string.
            FileName = processLetter == null ?
                (processContract == null ?
                string.Empty
                 : $"{(Enum.ToObject(typeof(ContractTypeEnum), processContract.SubtypeId) as Enum)?.GetEnumDescription()} №{processContract.ContractNumber}: {processContract.Name}")
                 : $"{(Enum.ToObject(typeof(LetterTypeEnum), processLetter.SubtypeId) as Enum)?.GetEnumDescription()} №{processLetter.NumberSend}: {processLetter.Name}";
            AutorName = process.AuthorName;
            // A missing add date becomes default(DateTime).
            AddDate = process.DateAdd.GetValueOrDefault();
            // Takes the latest step end date, skipping nulls; an empty step list or all-null dates
            // give null, which becomes default(DateTime).
            EndDate = steps.Max(x => x.DateEnd).GetValueOrDefault();
            // As with FileName, the letter number is used first and the contract number is the
            // fallback.
            Number = processLetter?.NumberSend ?? processContract?.ContractNumber;
            if (processContract != null)
            {
                // For every subtype except Customers the customer party is shown, and for
                // Customers the contractor; the chosen party is dereferenced without a null check.
                DocContractPartyView contractParty = processContract.SubtypeId != (int)DataExtensions.ContractTypeEnum.Customers ? processContract.Customer : processContract.Contractor;

                string counteragent = string.Empty;
                string contractParams = string.Empty;
                // With number 12 and a set date the suffix becomes " (дог. №12 от <short date>)";
                // without a number no suffix is added at all, even if a date exists.
                if (!string.IsNullOrWhiteSpace(contractParty.ContractNumber))
                {
                    contractParams += $"дог. №{contractParty.ContractNumber}";
                    if (contractParty.ContractDate != default(DateTime))
                    {
                        contractParams += $" от {contractParty.ContractDate?.ToShortDateString()}";
                    }
                    contractParams = $" ({contractParams})";
                }
                if (!string.IsNullOrWhiteSpace(contractParty.Role))
                {
                    counteragent += $"{contractParty.Role}: ";
                }
                // The text always ends with a newline and a space, e.g. "Role: Org (дог. №12 от
                // …)\n ".
                counteragent += contractParty.OrgName + contractParams + $"\n ";
                Counteragent = counteragent;

                var currency = string.Empty;
                // A null currency id or an id not listed below leaves the symbol
                // empty, so the price is shown without a sign.
                switch ((ContractCurrency?)processContract.PriceCurrencyId)
                {
                    case ContractCurrency.Рубли:
                        currency = "₽";
                        break;
                    case ContractCurrency.Евро:
                        currency = "€";
                        break;
                    case ContractCurrency.Доллары:
                        currency = "$";
                        break;
                    case ContractCurrency.Тенге:
                        currency = "₸";
                        break;
                    case ContractCurrency.Франк:
                        currency = "₣";
                        break;
                    case ContractCurrency.Юань:
                        currency = "¥";
                        break;
                    case ContractCurrency.Рупия:
                        currency = "₨";
                        break;
                    default:
                        break;
                }

                // A null price shows as zero; N2 uses the current culture, so 1234.5 in roubles
                // reads "1,234.50 ₽" under an English culture.
                ContractPrice = processContract == null ? string.Empty : $"{processContract.Price.GetValueOrDefault().ToString("N2")} {currency}";
                // A null contract date prints default(DateTime) as a short date string.
                ContractDate = processContract.ContractDate.GetValueOrDefault().ToShortDateString();
                OneCNumber = processContract.OneCNumber;
                OrderNumber = processContract.OrderNumber;
            }
            // Runs after the contract block, so when both a letter and a contract are given, the
            // letter's counteragent text overwrites the contract's while the contract price, date
            // and numbers stay.
            if (processLetter != null)
            {
                // Incoming letters show the sender's organisation and employee, outgoing letters
                // list each receiver on its own line with its participant type, memoranda show the
                // sender unit, then " >> ", then each receiver unit; other subtypes give an empty
                // string, and a null sender leaves " ()" parts.
                Counteragent = processLetter.SubtypeId switch
                {
                    (int)DataExtensions.LetterTypeEnum.Incoming => processLetter.Sender?.OrgName + " (" + processLetter.Sender?.EmployeeName + ")",
                    (int)DataExtensions.LetterTypeEnum.Outgoing => string.Join(Environment.NewLine, processLetter.Receivers.Select(x => $"{x.ParticipantType}: {x.OrgName} ({x.EmployeeName})")),
                    (int)DataExtensions.LetterTypeEnum.Memorandum => processLetter.Sender?.UnitName + " (" + processLetter.Sender?.EmployeeName + ")" + " >> " + string.Join(Environment.NewLine, processLetter.Receivers.Select(x => $"{x.UnitName} ({x.EmployeeName})")),
                    _ => string.Empty,
                };
            }
            // ToArray fixes the rows at construction, so the admonition sequence is enumerated
            // once.
            Admonitions = admonitions.Select(adm =>
            {
                // Type and state ids not defined in their enums give empty text, and a missing add
                // date becomes default(DateTime).
                return new RatAdmonitionReport
                {
                    AdmonitionAuthor = adm.AdmonitionAuthorTxt!,
                    AdmonitionType = Enum.IsDefined(typeof(ProcessAdmonitionType), adm.AdmonitionTypeId) ? (Enum.ToObject(typeof(ProcessAdmonitionType), adm.AdmonitionTypeId) as Enum)?.GetEnumDescription() : string.Empty,
                    AdmonitionState = Enum.IsDefined(typeof(ProcessAdmonitionStatus), adm.AdmonitionStateId) ? (Enum.ToObject(typeof(ProcessAdmonitionStatus), adm.AdmonitionStateId) as Enum)?.GetEnumDescription() : string.Empty,
                    AdmonitionText = adm.AdmonitionText!,
                    AdmonitionAddDate = adm.AdmonitionDateAdd!.GetValueOrDefault(),
                    AdmonitionResolver = adm.AdmonitionResolverTxt,
                    AdmonitionComment = adm.AdmonitionComment,
                    AdmonitionDateResolve = adm.AdmonitionDateResolve,
                    AdmonitionRefusalComment = string.Empty,
                };
            }).ToArray();
        }
    }
}
