using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Enums;
using Pelrinor.Sphere.Api.Main.Services.Sphere.Users;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
#pragma warning disable CS8600, CS8602, CS8603

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class RatificationRepository
{
    private async Task<RatProcStepView> AddRatProcStepAsync(RatProcStepView step, CancellationToken ct)
    {
        try
        {
            step.Id = 0;
            step.Uid = Guid.NewGuid();
            step.DateAdd = DateTime.Now;
            var result = await _sphereContext.RatProcessStep.AddAsync(step, ct);
            await _sphereContext.SaveChangesAsync(ct);
            return await _sphereContext.RatProcStepView
                .Include(r=>r.StepResponsibleList)
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.Uid == result.Entity.Uid, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления шага {step.Uid}");
            return null;
        }
    }

    public async Task<bool?> RatProcessNewStepAsync(RatProcStepView newStepData, CancellationToken ct)
    {
        bool? result = null;
        // Если мы прислали uid, значит процесс уже существует, иначе - мы получили запрос от отправителя на создание
        switch (newStepData.RatProcessUid)
        {
            // В этом случае пришел запрос на создание шага
            case null:

                // Нужно найти пользователя, который впервые запустил процесс
                var firstResponsible = await _userService.FindById(newStepData.Responsible.First(), ct);
                // Далее - нужно вычислить все доступные переходы состояний.
                var workflowRunningTransitions = new List<GetAvailableStepsResult>();

                if (firstResponsible.UserType == SphereUserType.Sphere)
                {
                    workflowRunningTransitions = _workflows.GetAvailableSteps(newStepData.FromStep).ToList();

                }
                else
                {
                    var secuserRoles = firstResponsible.SecUserRoles.Select(x => x.Role).ToArray();
                    workflowRunningTransitions = _workflows.GetAvailableSteps(newStepData.FromStep)
                        .Where(x => x.Roles.Any(y => secuserRoles.Contains(y.RoleId))).ToList();
                }

                // Теперь выбрав допустимый переход, мы можем начать процесс и все шаги

                if (workflowRunningTransitions.Any())
                {
                    // Этап 1 - создание процесса
                    var activeAction =
                        (WorkflowActionsEnum) workflowRunningTransitions.First().AvailableActions.First();
                    RatProcess ratProcess = new RatProcess
                    {
                        Uid = Guid.NewGuid(),
                        PatientUid = newStepData.PatientUid,
                        DateCreate = DateTime.Now,
                        State = activeAction
                    };
                    var createdRatProcess = await _sphereContext.RatProcess.AddAsync(ratProcess, ct);
                    await _sphereContext.SaveChangesAsync(ct);
                    result = true;
                    // Этап 2 - создания шагов
                    if (createdRatProcess != null)
                    {
                        // Созданный процесс добавляем в шаг

                        newStepData.RatProcessUid = createdRatProcess.Entity.Uid;
                        var createdStep = await AddRatProcStepAsync(newStepData, ct);
                        
                        if (createdStep != null)
                        {
                            var usersKeys = createdStep.StepResponsibleList.Select(r => r.UserKey).ToArray();
                            // Добавляем каждый взаимодейтсвующий юзер в лист ответственных, чтобы за ним закрепился
                            foreach (var userId in usersKeys)
                            {

                                var ratProcStepResponsible = new RatProcessStepResponsible()
                                {
                                    UserKey = userId,
                                    RatProcessStepUid = (Guid)createdStep.Uid
                                };
                                await _sphereContext.AddAsync(ratProcStepResponsible, ct);
                                _sphereContext.SaveChanges();
                            }
                            // Теперь примерную заглушку на будущие шаги
                    
                            foreach (var workflowRunningTransition in workflowRunningTransitions.ToList())
                            {
                                // Заглушка с ответственными, которые далее будут переназначены
                                var defaultResponsible = new RatProcStepView()
                                {
                                    FromStep = (WorkflowStatesEnum)activeAction,
                                    ToStep =  workflowRunningTransition.AvailableSteps.First(),
                                    IsCurrent = false,
                                    ParentUid = createdStep.Uid,
                                    RatProcessUid = createdRatProcess.Entity.Uid,
                                    ActionType = (WorkflowActionsEnum)workflowRunningTransition.AvailableActions.First(),
                                    Responsible = workflowRunningTransition.Roles.Select(r=>r.RoleId).ToArray()
                                };
                                var createdStepDefault = await AddRatProcStepAsync(defaultResponsible, ct);
                                if (createdStepDefault != null)
                                {

                                    // Формирую заглушку для ответственного, которого затем назначу отдельными запросами

                                    var workflowResponsibleData = workflowRunningTransition.Roles.Select(
                                        x => new RatProcessStepResponsible()
                                        {
                                            Title = $"Заглушка этапа {createdStepDefault.Uid}",
                                            RatProcessStepUid = createdStepDefault.Uid.Value,
                                            UserKey = -1
                                        }).ToList();

                                    await _sphereContext.BulkInsertAsync(workflowResponsibleData, cancellationToken: ct);
                                    result = true;
                                }
                                else
                                {
                                    result = null;
                                    break;
                                }

                            }
                        }
                        else
                        {
                            result = null;
                        }
                    }
                    else
                    {
                        result = null;
                        _logger.LogError($"Ошибка добавления процесса аттестации {ratProcess.Uid}");
                    }
                }
                break;
            // В этом случае мы должны найти процесс и переназначить всем ответственным за него следующий шаг согласно обработке вебхука через новый шаг
            default:
                // Этап 1 - получить обрабатываемый процесс аттестации
                var ratificationProcess = await _sphereContext.RatProcess
                    .Include(x => x.RatProcessStepList)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(r => r.Uid == newStepData.RatProcessUid, ct);
                // Он должен содержать последний шаг со статусом - введен
                if (ratificationProcess != null && ratificationProcess.State == WorkflowStatesEnum.Entered)
                {
                    // Есть процесс
                    // Теперь нам нужно получить его текущий шаг
                    var currentStep = ratificationProcess.RatProcessStepList.MaxBy(x => x.DateAdd) ??
                                      throw new Exception();
                    if (currentStep != null)
                    {
                        // Имея текущий шаг, мы можем сравнить кто является работником
                        // Нам нужно получить список всех процессов, в которых является ответственным пользователь

                        var usersStepProcessSteps = _sphereContext.RatProcessStepResponsible
                            .Where(x => x.UserKey == newStepData.UserKey).AsNoTracking()
                            .Select(r => r.RatProcessStepUid).ToArray();
                        // Пользователь определен - может работать с процессами
                        if (usersStepProcessSteps.Any())
                        {
                            workflowRunningTransitions = _workflows.GetAvailableSteps(newStepData.FromStep).ToList();

                            var pendingStepWithResponsible = _sphereContext.RatProcStepView
                                .Include(x => x.StepResponsibleList)
                                .AsNoTracking()
                                .Where(x => x.IsCurrent != true && x.RatProcessUid == newStepData.RatProcessUid)
                                .ToList();
                            
                            // Перебрать все назначенные шаги
                            foreach (var process in pendingStepWithResponsible)
                            {
                                if (!process.IsCurrent)
                                {
                                    // Есть ответственные
                                    if(process.StepResponsibleList.Count > 0)
                                    {
                                        await _sphereContext.BulkDeleteAsync(new[]
                                        {
                                            new RatProcessStepResponsible()
                                            {
                                                Title = $"Заглушка этапа {process.Uid}",
                                                RatProcessStepUid = process.Uid.Value,
                                                UserKey = -1
                                            }
                                        }, ct);
                                        var inserted = process.StepResponsibleList.Select(responsible => new RatProcessStepResponsible()
                                        {
                                            RatProcessStepUid = (Guid) process.Uid,
                                            UserKey = responsible.UserKey,
                                            Title = responsible.Title
                                        }).ToArray();
                                        await _sphereContext.BulkInsertAsync(inserted,cancellationToken: ct);
                                    }
                                }
                            }

                        }
                        else
                        {
                            //отказано - доступов нет
                            return false;
                        }
                    }
                    else
                    {
                        result = null;
                    }

                } //проверки
                else
                {
                    result = null;
                }

                break;
        }

        return result;
    }
}
