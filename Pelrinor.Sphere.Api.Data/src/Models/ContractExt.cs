/*
 * Adds a list of contract steps to Contract; the constructors set the steps and, in the third one,
 * copy the base fields from an existing Contract.
 */
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class ContractExt : Contract
    {
        /// <summary>
        /// The parameterless constructor leaves Steps null.
        /// </summary>
        public ContractExt()
        {
        }

        public ContractExt(List<ContractStep> steps)
        {
            Steps = steps;
        }

        /// <summary>
        /// Copies a fixed set of Contract properties by hand, so any Contract property not listed
        /// stays at its default; the steps list is shared by reference, and a null contract throws.
        /// </summary>
        public ContractExt(Contract contract, List<ContractStep> steps)
        {
            Id = contract.Id;
            Uid = contract.Uid;
            Name = contract.Name;
            PauseDate = contract.PauseDate;
            PauseReason = contract.PauseReason;
            StopDate = contract.StopDate;
            StopReason = contract.StopReason;
            Expertise = contract.Expertise;
            Money = contract.Money;
            MoneyState = contract.MoneyState;
            MoneyComment = contract.MoneyComment;
            Comment = contract.Comment;

            Steps = steps;
        }

        public List<ContractStep> Steps { get; set; }
    }
}
