/*
 * Flattened contract row that combines a document (Id, Uid, StateId, Name and similar), its
 * version (the Vers* fields) and the contract details, with the two parties and the nomenclature
 * lines attached. Three explicit casts split a row back into DocDocument, DocDocumentVersion and
 * DocContract entities, each taking its own subset; display names such as AuthorName, OrgUnitName
 * and the employee names are carried by none of them. The Get*Info methods build display strings
 * from the parties and the price.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class DocContractView
    {
        /// <summary>
        /// NotMapped, so it is never loaded with the row; it stays false until code sets it.
        /// </summary>
        [NotMapped]
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Party records read by GetCustomerInfo and GetContractorInfo; none of the casts copies
        /// them, so CustomerUid and ContractorUid are what reaches DocContract.
        /// </summary>
        public DocContractPartyView Customer { get; set; }

        public DocContractPartyView Contractor { get; set; }

        /// <summary>
        /// Document-level identity; DocDocument takes Id and Uid from here, while DocContract and
        /// DocDocumentVersion take theirs from VersId and VersUid.
        /// </summary>
        public int? Id { get; set; }
        public Guid? Uid { get; set; }
        public int? StateId { get; set; }
        public DateTime? DateCreate { get; set; }
        public string Comment { get; set; }
        public Guid? AuthorUid { get; set; }
        public string AuthorName { get; set; }
        public int? ActualVersionId { get; set; }
        public string Name { get; set; }
        public bool? IsReady { get; set; }
        public int? TypeId { get; set; }
        public int? SubtypeId { get; set; }
        public int? KindId { get; set; }
        /// <summary>
        /// Copied both to DocDocument.RatState and to DocDocumentVersion.HasRat.
        /// </summary>
        public int? RatState { get; set; }
        public int? VersId { get; set; }
        public Guid? VersUid { get; set; }
        public DateTime? VersDateCreate { get; set; }
        public DateTime? VersDateBegin { get; set; }
        public DateTime? VersDateEnd { get; set; }
        public Guid? VersAuthorUid { get; set; }
        public int? VersStateId { get; set; }
        public string VersComment { get; set; }
        public bool? VersIsReady { get; set; }
        public DateTime? VersDatePublished { get; set; }
        public string VersPublisherTxt { get; set; }
        public Guid? VersPublisherUid { get; set; }
        public long? ActionTotal { get; set; }
        public long? ActionRead { get; set; }
        public long? ActionDone { get; set; }
        public string Subject { get; set; }
        public Guid? CustomerUid { get; set; }
        public Guid? ContractorUid { get; set; }
        public string ContractNumber { get; set; }
        public DateTime? SignedDate { get; set; }
        public DateTime? RecieveDate { get; set; }
        public DateTime? ContractDate { get; set; }
        public bool? IsAllDone { get; set; }
        public bool? IsSmallBusiness { get; set; }
        public bool? IsOpenOrderPlacementProcedure { get; set; }
        public int? OrderPlacementProcedureType { get; set; }
        public int? ContractAdditionalType { get; set; }
        public string OrderPlacementPurchaseDepartmentNumber { get; set; }
        public int? StatusId { get; set; }
        public DateTime? ContractEndDate { get; set; }
        /// <summary>
        /// Price and PriceCurrencyId feed GetPriceInfo; PriceCurrencyId has to be set before
        /// calling it.
        /// </summary>
        public double? Price { get; set; }
        public int? PriceCurrencyId { get; set; }
        public Guid? CountResponsibleEmployeeUid { get; set; }
        public string CountResponsibleEmployeeName { get; set; }
        public Guid? ResponsibleEmployeeUid { get; set; }
        public string ResponsibleEmployeeName { get; set; }
        public Guid? OkpdUid { get; set; }
        public string Code { get; set; }
        public bool? IsOpen { get; set; }
        public Guid? OrgUnitUid { get; set; }
        public string OrgUnitName { get; set; }
        public bool? IsPlanned { get; set; }
        public int? ZakupEPId { get; set; }
        public string RegulationParagraph { get; set; }
        public DateTime? ReportPeriod { get; set; }
        public bool? ProtokolNeeded { get; set; }
        public bool? IsOpenProcedure { get; set; }
        public string ConcernNumber { get; set; }
        public string OneCNumber { get; set; }
        public string OrderNumber { get; set; }
        public int? TaxTypeId { get; set; }
        public double? Tax { get; set; }
        public double? TaxAmount { get; set; }
        public bool? VersIsTemplate { get; set; }

        /// <summary>
        /// Starts empty so lines can be added without a null check; no cast in this class copies it
        /// into an entity.
        /// </summary>
        public List<DocContractNomenclatureView> Nomenclature { get; set; } = new List<DocContractNomenclatureView>();

        /// <summary>
        /// Builds the organisation name followed, in brackets, by the role, the contract number and
        /// the date, dropping the parts that are missing. Example: OrgName "Org", ContractNumber
        /// "12", Role "R" and a set date give "Org (R: дог. №12 от " followed by the date in short
        /// format and ")". With no number and no role it returns just OrgName; with no Contractor
        /// it returns null.
        /// </summary>
        public string GetContractorInfo()
        {
            if (Contractor == null)
            {
                return null;
            }

            var contractAddendum = string.Empty;
            // A number that is empty or only whitespace counts as absent, and then no date is
            // added either.
            if (Contractor.ContractNumber is not null && !string.IsNullOrWhiteSpace(Contractor.ContractNumber))
            {
                contractAddendum = "дог. №" + Contractor.ContractNumber;
                if (Contractor.ContractDate != default(DateTime))
                {
                    // ToShortDateString uses the current culture, so the date format follows the
                    // thread culture, unlike the fixed ru-RU price format.
                    contractAddendum += $" от {Contractor.ContractDate?.ToShortDateString()}";
                }
            }

            if (Contractor.Role is not null && !string.IsNullOrWhiteSpace(Contractor.Role))
            {
                // The role goes in front of whatever addendum was built, before the brackets are
                // added next.
                contractAddendum = $"{Contractor.Role}: {contractAddendum}";
            }

            // Brackets and a leading space are added only when something was built, so a bare name
            // gets no trailing space.
            if (!string.IsNullOrEmpty(contractAddendum))
            {
                contractAddendum = $" ({contractAddendum})";
            }

            return $"{Contractor.OrgName}{contractAddendum}";
        }

        /// <summary>
        /// Same format as GetContractorInfo but without the role, so a customer reads as the name
        /// followed by "(дог. №Number от Date)"; a null Customer gives null.
        /// </summary>
        public string GetCustomerInfo()
        {
            if (Customer == null)
            {
                return null;
            }

            var contractAddendum = string.Empty;
            if (Customer.ContractNumber is not null && !string.IsNullOrWhiteSpace(Customer.ContractNumber))
            {
                contractAddendum = "дог. №" + Customer.ContractNumber;
                if (Customer.ContractDate != default(DateTime))
                {
                    contractAddendum += $" от {Customer.ContractDate?.ToShortDateString()}";
                }
            }

            if (!string.IsNullOrEmpty(contractAddendum))
            {
                contractAddendum = $" ({contractAddendum})";
            }

            return $"{Customer.OrgName}{contractAddendum}";
        }

        /// <summary>
        /// Форматирует цену в валюте
        /// </summary>
        /// <returns>Строка цены с правильной валюто</returns>
        public string GetPriceInfo()
        {
            // N2 in ru-RU groups thousands and uses a comma and two decimals: a Price of 1234567.5
            // gives 1 234 567,50 once the replacement below turns the group separators into plain
            // spaces, and a null Price formats as 0,00.
            string priceTxt = Price.GetValueOrDefault().ToString("N2", CultureInfo.CreateSpecificCulture("ru-RU"));
            // PriceCurrencyId has to be non-null, since .Value on null throws
            // InvalidOperationException. The cast to the enum accepts any int without a check.
            var currency = (DataExtensions.ContractCurrency)PriceCurrencyId!.Value;
            string currencyTxt = string.Empty;
            // Example: a Price of 1500 with the Евро currency gives "1 500,00 €".
            switch (currency)
            {
                case DataExtensions.ContractCurrency.Рубли:
                    currencyTxt = "₽";
                    break;
                case DataExtensions.ContractCurrency.Евро:
                    currencyTxt = "€";
                    break;
                case DataExtensions.ContractCurrency.Доллары:
                    currencyTxt = "$";
                    break;
                case DataExtensions.ContractCurrency.Тенге:
                    currencyTxt = "₸";
                    break;
                case DataExtensions.ContractCurrency.Франк:
                    currencyTxt = "₣";
                    break;
                case DataExtensions.ContractCurrency.Юань:
                    currencyTxt = "¥";
                    break;
                case DataExtensions.ContractCurrency.Рупия:
                    currencyTxt = "₨";
                    break;
                // An id matching none of the cases leaves the symbol empty.
                default:
                    break;
            }

            // Заменяем все разделители (в т.ч. неразрывный пробел) на обычный пробел
            return Regex.Replace(priceTxt + " " + currencyTxt, @"\p{Z}", " ");
        }

        /// <summary>
        /// Builds the contract entity keyed by the version: Id and Uid come from VersId and
        /// VersUid, so a null VersId gives Id 0 while Uid stays nullable. Only contract fields are
        /// copied; document and version fields, display names, parties and nomenclature are left
        /// out.
        /// </summary>
        public static explicit operator DocContract(DocContractView contractView)
        {
            return new DocContract
            {
                Id = contractView.VersId.GetValueOrDefault(),
                Uid = contractView.VersUid,
                Subject = contractView.Subject,
                ConcernNumber = contractView.ConcernNumber,
                ContractAdditionalType = contractView.ContractAdditionalType,
                ContractDate = contractView.ContractDate,
                ContractEndDate = contractView.ContractEndDate,
                ContractNumber = contractView.ContractNumber,
                ContractorUid = contractView.ContractorUid,
                CountResponsibleEmployeeUid = contractView.CountResponsibleEmployeeUid,
                CustomerUid = contractView.CustomerUid,
                IsAllDone = contractView.IsAllDone,
                IsOpen = contractView.IsOpen,
                IsOpenOrderPlacementProcedure = contractView.IsOpenOrderPlacementProcedure,
                IsOpenProcedure = contractView.IsOpenProcedure,
                IsPlanned = contractView.IsPlanned,
                IsSmallBusiness = contractView.IsSmallBusiness,
                OkpdUid = contractView.OkpdUid,
                OneCNumber = contractView.OneCNumber,
                OrderNumber = contractView.OrderNumber,
                OrderPlacementProcedureType = contractView.OrderPlacementProcedureType,
                OrderPlacementPurchaseDepartmentNumber = contractView.OrderPlacementPurchaseDepartmentNumber,
                OrgUnitUid = contractView.OrgUnitUid,
                Price = contractView.Price,
                PriceCurrencyId = contractView.PriceCurrencyId,
                ProtokolNeeded = contractView.ProtokolNeeded,
                RecieveDate = contractView.RecieveDate,
                RegulationParagraph = contractView.RegulationParagraph,
                ReportPeriod = contractView.ReportPeriod,
                ResponsibleEmployeeUid = contractView.ResponsibleEmployeeUid,
                SignedDate = contractView.SignedDate,
                StatusId = contractView.StatusId,
                Tax = contractView.Tax,
                TaxAmount = contractView.TaxAmount,
                TaxTypeId = contractView.TaxTypeId,
                ZakupEPId = contractView.ZakupEPId,
            };
        }

        /// <summary>
        /// Builds the version entity: the Vers* fields map to their plain names, DocumentId takes
        /// the document Id and HasRat takes RatState. A null VersId, VersUid or VersDateCreate
        /// becomes 0, Guid.Empty or DateTime.MinValue, and a null VersIsReady becomes false.
        /// </summary>
        public static explicit operator DocDocumentVersion(DocContractView contractView)
        {
            return new DocDocumentVersion
            {
                Id = contractView.VersId.GetValueOrDefault(),
                Uid = contractView.VersUid.GetValueOrDefault(),
                DocumentId = contractView.Id,
                HasRat = contractView.RatState,
                StateId = contractView.VersStateId,
                DateBegin = contractView.VersDateBegin,
                DateEnd = contractView.VersDateEnd,
                DateCreate = contractView.VersDateCreate.GetValueOrDefault(),
                AuthorUid = contractView.VersAuthorUid,
                Comment = contractView.VersComment,
                IsReady = contractView.VersIsReady.GetValueOrDefault(),
                DatePublished = contractView.VersDatePublished,
                PublisherUid = contractView.VersPublisherUid,
                PublisherTxt = contractView.VersPublisherTxt,
                IsTemplate = contractView.VersIsTemplate,
            };
        }

        /// <summary>
        /// Builds the document entity from the fields without the Vers prefix; a null Id, Uid,
        /// IsReady, TypeId, SubtypeId or KindId becomes 0, Guid.Empty, false or 0, while StateId,
        /// DateCreate, AuthorUid and ActualVersionId stay nullable.
        /// </summary>
        public static explicit operator DocDocument(DocContractView contractView)
        {
            return new DocDocument
            {
                Id = contractView.Id.GetValueOrDefault(),
                Uid = contractView.Uid.GetValueOrDefault(),
                StateId = contractView.StateId,
                DateCreate = contractView.DateCreate,
                Comment = contractView.Comment,
                AuthorUid = contractView.AuthorUid,
                ActualVersionId = contractView.ActualVersionId,
                Name = contractView.Name,
                IsReady = contractView.IsReady.GetValueOrDefault(),
                TypeId = contractView.TypeId.GetValueOrDefault(),
                SubtypeId = contractView.SubtypeId.GetValueOrDefault(),
                KindId = contractView.KindId.GetValueOrDefault(),
                RatState = contractView.RatState,
            };
        }
    }
}
