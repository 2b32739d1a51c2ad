/*
 * Applies an edited process template to the database by loading the stored template with its
 * responsible list, its steps and each step's responsible list, then bringing every collection in
 * line with the incoming object. Scalar fields are copied onto the tracked entity, and child rows
 * are matched by Uid: absent ones are deleted, matched ones overwritten and unmatched ones
 * inserted. All changes are committed by one SaveChangesAsync at the end. Any exception is logged
 * and turned into a null result.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;
[SphereService(ServiceLifetime.Scoped)]
public partial class RatificationRepository
{
    public async Task<RatProcessTemplate> UpdateTemplate(RatProcessTemplate templ, CancellationToken ct)
    {
        try
        {
            // FirstAsync throws when no template has this Uid, so a missing template ends in the
            // catch block and the method returns null.
            RatProcessTemplate? old = await _sphereContext.RatProcessTemplate
                .Where(t => t.Uid == templ.Uid)

                .Include(t => t.ResponsibleList)

                .Include(t => t.ListOfSteps)
                .ThenInclude(x => x.StepResponsibleList)
                .FirstAsync(ct);

            // SetValues copies only scalar properties, so the navigation collections are
            // reconciled by hand below.
            _sphereContext.Entry(old)
                .CurrentValues.SetValues(templ);

            // The loop walks a copied list, and each stored responsible whose Uid is absent from
            // the incoming list is deleted.
            foreach (var item in old.ResponsibleList.ToList()!)
                if (templ.ResponsibleList.Any(c => c.Uid == item.Uid) is false)
                {
                    var resp = await _sphereContext.RatProcessTemplateXtResponsiblelist
                        .FirstAsync(x => x.Uid == item.Uid, ct);
                    _sphereContext.RatProcessTemplateXtResponsiblelist.Remove(resp);
                }

            foreach (var item in templ.ResponsibleList)
            {
                var oldResp = old!.ResponsibleList.SingleOrDefault(c => c.Uid == item.Uid);
                if (oldResp != null)
                {
                    var respOrg = await _sphereContext.RatProcessTemplateXtResponsiblelist
                        .FirstAsync(r => r.Uid == oldResp.Uid!, ct);
                    _sphereContext.Entry(respOrg)
                        .CurrentValues.SetValues((RatProcessTemplateXtResponsiblelist)item);
                }
                else
                {
                    // An unmatched entry is inserted with a fresh Guid rather than its own Uid and
                    // is tied to this template, so the caller's Uid for it is not kept.
                    RatProcessTemplateXtResponsiblelist newItem = new RatProcessTemplateXtResponsiblelist()
                    {
                        ResponsibleUid = item.ResponsibleUid,
                        Uid = Guid.NewGuid(),
                        IsNotify = item.IsNotify,
                        TemplUid = templ.Uid
                    };
                    await _sphereContext.RatProcessTemplateXtResponsiblelist.AddAsync(newItem, ct);
                }
            }

            // When the incoming step list is null, stored steps and their responsible lists are
            // left as they are. The template-level responsible list above has no such null check.
            if (templ.ListOfSteps != null)
            {
                // Before a dropped step is deleted, its step-responsible rows are deleted so that
                // no child rows point to it.
                foreach (var item in old.ListOfSteps.ToList())

                    if (templ.ListOfSteps.Any<RatProcessTemplateXtStepView>(s => s.Uid == item.Uid) is false)
                    {
                        RatProcessTemplateXtStep del = await _sphereContext.RatProcessTemplateXtStep
                            .FirstAsync(x => x.Uid == item.Uid!, ct);

                        _sphereContext.RatProcessTemplateXtStepResponsiblelist
                            .RemoveRange(_sphereContext.RatProcessTemplateXtStepResponsiblelist
                                .Where(x => x.StepTemplUid == del.Uid));

                        _sphereContext.RatProcessTemplateXtStep.Remove(del);
                    }

                foreach (var item in templ.ListOfSteps)
                {
                    // SingleOrDefault throws if the stored steps hold the same Uid twice, and that
                    // exception ends in the catch block.
                    var oldStep = old.ListOfSteps.SingleOrDefault(s => s.Uid == item.Uid);

                    if (oldStep != null)
                    {
                        //Update
                        if (item.Uid == Guid.Empty) continue;

                        RatProcessTemplateXtStep oldRep = await _sphereContext.RatProcessTemplateXtStep
                            .FirstAsync(r => r.Uid == oldStep.Uid, ct);

                        _sphereContext.Entry(oldRep)
                            .CurrentValues.SetValues((RatProcessTemplateXtStep)item);

                        // Step responsibles are reconciled only when both the incoming and stored
                        // lists are present. If either is null, the step's scalar values are
                        // updated but its responsible list is left unchanged.
                        if (item.StepResponsibleList != null && oldStep.StepResponsibleList != null)
                        {
                            foreach (var stepResp in item.StepResponsibleList!)
                            {
                                // Each incoming entry is bound to the step being updated, whatever
                                // step Uid it carried.
                                stepResp.StepTemplUid = item.Uid;

                                var existResp = oldStep.StepResponsibleList.FirstOrDefault(r =>
                                    r.Uid == stepResp.Uid);

                                if (existResp != null)
                                {
                                    //update StepResponsiblelist
                                    stepResp.Uid = existResp.Uid;

                                    var respOrg = await _sphereContext.RatProcessTemplateXtStepResponsiblelist
                                        .FirstAsync(r => r.Uid == existResp.Uid!, ct);

                                    _sphereContext.Entry(respOrg)
                                        .CurrentValues.SetValues((RatProcessTemplateXtStepResponsiblelist)stepResp);
                                }
                                else //create StepResponsiblelist  //добавить новое ответственное лицо на шаге
                                    await _sphereContext.RatProcessTemplateXtStepResponsiblelist.AddAsync(
                                        (RatProcessTemplateXtStepResponsiblelist)stepResp, ct);
                            }


                            //удалить ответственное лицо на шаге, если оно не найдено в новом списке
                            var rem = oldStep.StepResponsibleList
                                .Where(s => item.StepResponsibleList.Any(i => i.Uid == s.Uid) is false);
                            foreach (var remS in rem)
                                _sphereContext.RatProcessTemplateXtStepResponsiblelist.Remove((RatProcessTemplateXtStepResponsiblelist)remS);
                        }
                    }
                    else
                    {
                        //create new RatProcessTemplateXtStep

                        RatProcessTemplateXtStep newRep = new RatProcessTemplateXtStep()
                        {
                            ResponsibleUid = item.ResponsibleUid,
                            Uid = Guid.NewGuid(),
                            TemplUid = templ.Uid,
                            BlockTypeId = item.BlockTypeId,
                            IsLastStep = item.IsLastStep,
                            OrderFlow = item.OrderFlow,
                            StepResponsibleList = item.StepResponsibleList?
                                .Select(s => (RatProcessTemplateXtStepResponsiblelist)s).ToList(),
                            StepTag = item.StepTag,
                            ToRatificationList = item.ToRatificationList,
                            TypeId = item.TypeId
                        };

                        await _sphereContext.RatProcessTemplateXtStep.AddAsync(newRep, ct);
                    }
                }
            }

            // Nothing is written until this single call, so a failure here or earlier leaves the
            // database unchanged for this update.
            await _sphereContext.SaveChangesAsync(ct);
            // The caller's object is returned as given, so Guids generated for inserted rows do
            // not appear in it.
            return templ;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка обновления шаблона процесса {templ.Uid}");
            // Every failure, cancellation included, returns null here instead of throwing, so
            // callers must check for null.
            return null!;
        }
    }
}
