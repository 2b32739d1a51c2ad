// Members of ProductionPlanningRepository written against another data model than sphereContext's:
// sets and entities it does not hold (PpPlanChangeComponent, PpRaportHistory, PpPlanChangeLog,
// PpProdPlanChange, PpParserProcessingError, PpConComponents), plans with IsActual, kits with
// priorities and statuses, and a ProdPlan whose kits key their components by ProdPlanComponentKey.
// They stay out of the build (the project's Compile Remove list); the jobs they name run through the
// built pieces: AddProductionPlanAsync, AddProdPlanChangesAsync, ImportRaportAsync,
// GetProdPlanSummaryAsync, GetHistoryByComponentAsync, GetRemainsSum, LogParserError and
// SetActionClosed.
using Pelrinor.Sphere.Api.Context;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Common;
using Pelrinor.Sphere.Api.LazyLoad;
using WebAPIServer.Common;
using System.Data;
using System.Linq.Expressions;
using WebAPIServer.Models;
using Microsoft.Extensions.Primitives;
using Pelrinor.Sphere.Api.Common.CommonModels;
using System.Xml.Linq;
using WebAPIServer.Areas.Inventory.Controllers;
using Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Contracts;
using WebAPIServer.Common.ServicesModel;
using Pelrinor.Sphere.Api.Data.Models;
using System.Linq;
using Pelrinor.Sphere.Api.Data.Context;
using System;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.ProductionPlanModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository
{
	public partial class ProductionPlanningRepository
	{
		/// <summary>
		/// Returns Code and Name of every plan change component whose OrderDecNum equals decNum
		/// exactly; there is no trimming or case folding here, unlike the Contains filters in the
		/// history queries below.
		/// </summary>
		public async Task<IEnumerable<Data.ProductionPlanning.ProductInfo>> GetInfoByDecNum(string decNum, CancellationToken ct)
		{

			var query = from p in _sphereContext.PpPlanChangeComponent
						where p.OrderDecNum == decNum
						select new Data.ProductionPlanning.ProductInfo(){ Code = p.Code, Name = p.Name };
			
			// No lazy-load arguments are passed, so the call gets no filter, search or sort from
			// the caller.
			return await query.LazyLoadAsync(null,
				ct);
		}

		/// <summary>
		/// Adds the queued action and saves it at once so the database assigns its Id, which
		/// callers later pass to CloseAction and the error log.
		/// </summary>
		public async Task<PpParserAction> AddAction(PpParserAction action, CancellationToken ct)
		{
			// Any failure, including a cancelled token, is logged and turns into a null result, so
			// callers must check for null instead of catching.
			try
			{
				_sphereContext.PpParserAction.Add(action);
				await _sphereContext.SaveChangesAsync(ct);
				return action;
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Не удалось поставить в очередь");
				return null;
			}
		}

		/// <summary>
		/// Returns the action only while ActionCompleted is null; an unknown id and an already
		/// closed action both give null.
		/// </summary>
		public async Task<PpParserAction> GetUnhandledAction(int actionId, CancellationToken ct)
		{
			var hasAction = await _sphereContext.PpParserAction.FirstOrDefaultAsync(
				(x) =>
					x.Id == actionId
					&& x.ActionCompleted == null,
				ct);
			return hasAction;
		}

		/// <summary>
		/// Marks an open action as done with the current UTC time. A second call for the same id
		/// finds no open action, writes an error row and returns false.
		/// </summary>
		public async Task<bool> CloseAction(int actionId, CancellationToken ct)
		{
			var hasAction = await GetUnhandledAction(actionId, ct);
			if (hasAction == null)
			{
				await AddActionErrorLog(actionId, "Не найдено действие для закрытия", null);
				return false;
			}
			hasAction.ActionCompleted = DateTime.UtcNow;
			await _sphereContext.SaveChangesAsync(ct);
			return true;
		}

		/// <summary>
		/// Writes one error row for an action. The exception text is appended straight after the
		/// message with no separator, so "X" plus exception "Y" gives "XY".
		/// </summary>
		private async Task AddActionErrorLog(int actionId, string message, Exception exception = null)
		{
			var m = new PpParserProcessingError
			{
				Datetime = DateTime.UtcNow,
				ActionId = actionId,
				ExceptionMessage = message + (exception != null ? exception.Message : string.Empty)
			};
			_sphereContext.PpParserProcessingError.Add(m);
			// Saved without a cancellation token. Any other pending tracked changes are flushed by
			// this same save.
			await _sphereContext.SaveChangesAsync();
		}

		/// <summary>
		/// Checks the parsed change for an order, its sender and its components, and logs and
		/// returns false before writing anything if one is missing. It then makes sure every
		/// product exists and builds kits in memory. Matching kits of the order's actual plan lose
		/// their components, and the others become new kits. If any kit was parsed, the old plan is
		/// marked not actual and a new actual plan is added, all in one transaction. The action is
		/// closed last.
		/// </summary>
		public async Task<bool> AddChanges(Data.ProductionPlanning.PpPlanChange changes, int actionId,
			CancellationToken ct)
		{
			// These three checks return before the transaction starts, so a rejected change leaves
			// only the error row behind.
			if (changes.OrderInfo == null)
			{
				await AddActionErrorLog(actionId, "Не найден заказ в добавлении изменений");
				return false;
			}
			if(changes.Sender == null)
			{
				await AddActionErrorLog(actionId, "Не найден отправитель в заказе");
				return false;
			}
			if (changes.Components == null)
			{
				await AddActionErrorLog(actionId, "Не найден ни один компонент в заказе");
				return false;
			}

			// Gathers every product the change mentions: the added products with trimmed codes,
			// each component's product, the parent product and the product itself. Grouping by
			// Code keeps the first of each group, so an added product wins over a component
			// product with the same code.
			var allProds = changes.AddedProducts
				.Select(x => new Data.Models.PpProduct() { Name = x.Name, Code = x.Code.Trim() })
				.Concat(changes.Components
					.Select(x => x.Product)
					.Concat(new Data.Models.PpProduct[]
						{
							changes.ParentProduct,
							changes.Product
						}))
				.GroupBy(x => x.Code)
				.Select(x => x.First())
				.ToArray();

			// Loads products already stored under any of the gathered codes. ToDictionary throws
			// if the table holds two products with one code.
			var existsProds = _sphereContext.PpProducts
				.Where(p => p != null && p.Code != null && allProds.Select(x => x.Code).Contains(p.Code))
				.ToDictionary(x => x.Code, y => y);

			// Maps the parser's manufactory name to the plan manufactory. Component lookups
			// through it throw KeyNotFoundException for a RespManufacturing that has no row here.
			var manufactories = _sphereContext.PpManufactoryComprasions.ToDictionary(x => x.ParserManufactory, y => y.PlanManufactory);
			// Keeps the order elements of types 2 and 3, and those of types 5 and 7 whose addition
			// names ПТО or ИТР as responsible; they are keyed by Code, and a repeated code throws.
			var raports = changes.OrderInfo.OrderProductionElements.Where(
					x => x.TypeId == 2 || x.TypeId == 3 || 
					((x.TypeId == 5 || x.TypeId == 7) && 
					x.Addition != null && (x.Addition.RespManufacturing == "ПТО" || x.Addition.RespManufacturing == "ИТР")))
					.ToDictionary(x => x.Code, y => y);

			// Opens the transaction that covers the product inserts, the plan switch and the new
			// plan. If anything throws before CommitAsync, disposing it at the end of the method
			// rolls these writes back.
			using var transaction = _sphereContext.Database.BeginTransaction();
			// Evaluated lazily while the loop runs. Codes in allProds are unique, so each missing
			// code is handled once.
			var unUsedProds = allProds.Where(p => p != null && p.Code != null && !existsProds.Keys.Contains(p.Code));
			foreach (var up in unUsedProds)
			{
				// Checks the database again for each code. A new product is saved on its own so
				// its generated Id is ready for the component lookups that follow.
				var ep = _sphereContext.PpProducts.FirstOrDefault(p => p.Code == up.Code); 
				if (ep == null)
				{
					_sphereContext.PpProducts.Add(up);
					await _sphereContext.SaveChangesAsync(ct);
					existsProds.Add(up.Code, up);
				}
				else
				{
					existsProds.Add(up.Code, ep);
				}
			}

			// This in-memory plan only carries kits and the order number. It is never added
			// itself; only its ProdPlanKit, built below, is stored.
			var plan = new Data.Models.ProdPlan { OrderNumber = changes.OrderNumber };

			if (changes.Kits != null)
			{
				var newKits = new List<Data.Models.ProdPlanKit>();
				foreach (var kit in changes.Kits)
				{
					// The kit's priority comes from the first parsed component with the kit's
					// code; First throws if there is none.
					var planKit = new Data.Models.ProdPlanKit
					{
						PlanPriority = changes.Components.First(x => x.Code == kit.Code).Priority
					};
					newKits.Add(planKit);
					// Keys each component by product, node, type and responsible manufactory. Two
					// components of one kit with the same four values make ToDictionary throw.
					planKit.Components = kit.Components.Select(
						comp =>
						{
							var planComp = new Data.Models.ProdPlanComponent
							{
								TypeId = comp.TypeId,
								Count = comp.Count,
								ConsNumber = comp.ConsNumber,
								ConsType = comp.ConsType,
								Node = comp.Node,
								ProductId = existsProds[comp.Code.Trim()].Id,
								RespManufactoryId = manufactories[comp.RespManufacturing],
							};

							// Only components whose trimmed code is one of the selected order
							// elements get that element's order type and order number.
							if (raports.ContainsKey(comp.Code.Trim()))
							{
								planComp.OrderTypeId = raports[comp.Code.Trim()].TypeId;
								planComp.OrderNumber = raports[comp.Code.Trim()].OrderNum;
							}
							return planComp;
						}
					).ToDictionary(x => new Data.Models.ProdPlanComponentKey(x.ProductId, x.Node, (int)x.TypeId, x.RespManufactoryId), y => y);
				}
				// Adds the number of parsed kits to the plan's count of kits not yet completed.
				plan.NotCompletedKits += newKits.Count;
				plan.Kits = newKits;
			}

			// Collects the kit components to delete in the same save that adds the new plan.
			var deletedProdPlancomponents = new List<PpProdPlanComponent>();
			// Takes the kits of the order's current actual plan. They are materialised first so
			// the anonymous key is built in memory; two kits with the same product, component
			// count, completion flag and priority make ToDictionary throw.
			var lastPlanKits = _sphereContext.PpProdPlanKits
				.Include(x => x.PpProdPlanKitComponent)
				.Include(x => x.Status)
				.Where(x => x.PpProdPlan.OrderNumber == plan.OrderNumber && x.PpProdPlan.IsActual == true)
				.ToArray().ToDictionary(
					x => new
					{
						x.ProductId,
						Count = x.AllComponentsCount,
						Completed = x.Completed,
						PlanPriority = x.Priority
					},
					y => y);

			var newProdPlanKits = new List<PpProdPlanKit>();
			foreach (var kit in plan.Kits)
			{
				// A parsed kit matches an old kit when the product of its first component key, its
				// component count and its priority agree. Completion is not part of the match.
				// With no match, FirstOrDefault yields a default pair whose Value is null.
				var existingPlanKit = lastPlanKits
					.Where(
						x => x.Key.ProductId == kit.Components.Select(x => x.Key).First().ProductId
						&& 
						x.Key.Count == kit.AllComponentsCount
						&&
						x.Key.PlanPriority == kit.PlanPriority)
						.FirstOrDefault();
				
				// Only a matched kit that is not completed has its components queued; a completed
				// or unmatched kit is rebuilt as a new kit below.
				if(existingPlanKit.Value != null && !existingPlanKit.Value.Completed)
				{
					foreach(var comp in kit.Components)
					{
						// Finds the old component with the same code, node, type and responsible
						// manufactory as the parsed one.
						var existsPlanComponent = existingPlanKit.Value.PpProdPlanKitComponent.FirstOrDefault(x =>
							x.Code == comp.Key.Code &&
							x.Node == comp.Key.Node &&
							x.TypeId == comp.Key.Type &&
							x.RespManufactoryId == comp.Key.RespManf);
						if (existsPlanComponent != null)
						{
							// An equal count moves the old component out of the kit's collection
							// and queues it. For example, old count 5 and parsed count 5 queue it
							// here, while 5 against 7 leaves it for the loop below.
							if(comp.Value.Count == existsPlanComponent.Count)
							{
								existingPlanKit.Value.PpProdPlanKitComponent.Remove(existsPlanComponent);
								deletedProdPlancomponents.Add(existsPlanComponent);
							}
						}
					}
					//Так же проверка компонентов, которых не осталось.
					foreach (var comp in existingPlanKit.Value.PpProdPlanKitComponent)
					{
						// Together with the loop above, this queues every component the matched
						// kit held: equal-count matches were moved out first, and everything else
						// is taken here.
						deletedProdPlancomponents.Add(comp);
					}
				}
				else
				{
					// The kit's product is that of its first component with type 0, and First
					// throws if no such component exists. Count and CountPerLaunch are both set to
					// 2, the status is left empty, and MinConsDate comes from the order.
					var opKit = new Data.Models.PpProdPlanKit
					{
						ProductId = existsProds[kit.Components.First(x => x.Key.Type == 0).Key.Code].Id,
						StatusId = null,
						Count = 2,
						CountPerLaunch = 2,
						AllComponentsCount = kit.AllComponentsCount,
						Priority = kit.PlanPriority,
						MinConsDate = changes.OrderInfo.PdmConsDate,
						PpProdPlanKitComponent = kit.Components.Select(x => new PpProdPlanKitComponent
						{
							Count = x.Key.Count,
							ConsNumber = x.Key.ConsNumber,
							ConsType = x.Key.ConsType,
							Code = x.Key.Code,
							Node = x.Key.Node,
							TypeId = x.Key.Type,
							ProductId = existsProds[x.Key.Code].Id,
							RespManufactoryId = x.Key.RespManf,
							OrderTypeId = x.Key.OrderType,
							OrderNumber = x.Key.OrderNumber,
						}).ToList()
					};
					newProdPlanKits.Add(opKit);
					
				}

			}
			
			
			// Tests the parsed kits, not newProdPlanKits. So a change whose kits all matched still
			// replaces the actual plan, and the new plan then holds no kits.
			var isNewKitsExists = plan.Kits.Any();

			if (isNewKitsExists)
			{
				// The old actual plan is saved as not actual before the new one is added. The
				// transaction keeps both steps together.
				var lastActualPlan = _sphereContext.PpProdPlans
				.Include(x => x.PpProdPlanKits)
				.ThenInclude(x => x.PpProdPlanKitComponent)
				.FirstOrDefault(x => x.OrderNumber == plan.OrderNumber && x.IsActual == true);
				if (lastActualPlan != null)
				{
					lastActualPlan.IsActual = false;
					_sphereContext.PpProdPlans.Update(lastActualPlan);
					await _sphereContext.SaveChangesAsync(ct);
				}

				// The priority name comes from the parsed component whose code equals the main
				// product's code; First throws if none does.
				plan.ProdPlanKit = new()
				{
					OrderNumber = changes.OrderNumber,
					PriorityName = changes.Components.First(x => x.Code == changes.Product.Code).PriorityName,
					CeTypeCode = changes.OrderInfo.NozzleType,
					CreateUserId = (int)Data.Models.staticContent.SystemUsers.ParserUser,
					CreateTime = DateTime.UtcNow,
					DocNumDate = changes.OrderInfo.OrderNumberDate,
					ReceiptDate = changes.OrderInfo.ReceiptDate,
					DailyPlan = changes.OrderInfo.PdmCreatedWithKits,
					HeadManufactoryId = (int)changes.OrderInfo.HeadManufactory,
					IsActual = true,
					QtyShip = (double)changes.OrderInfo.QtyShip,
					QtyExpend = changes.OrderInfo.QtyCenter
				};
				// The new plan holds the newly built kits with their components; components of
				// matched kits are not carried over.
				plan.ProdPlanKit.PpProdPlanKits = newProdPlanKits;
				_sphereContext.PpProdPlans.Add(plan.ProdPlanKit);

				// Deletes the queued old components in the same save that stores the new plan.
				_sphereContext.PpProdPlanKitComponent.RemoveRange(deletedProdPlancomponents);
				await _sphereContext.SaveChangesAsync(ct);
			}

			// Committed before CloseAction runs, so the plan stays stored even if closing the
			// action then returns false.
			await transaction.CommitAsync(ct);


			return await CloseAction(actionId, ct);
		}

		/// <summary>
		/// Applies a report's corrected quantities to components of each order's actual plan. Each
		/// changed count gets a change log row and a report history row, and the action is closed
		/// at the end. No transaction is used: codes saved earlier stay saved if a later one
		/// throws.
		/// </summary>
		public async Task<bool> AddRaport(Data.ProductionPlanning.Raport raport, int actionId, CancellationToken ct)
		{
			if (raport.OrderAddition == null)
			{
				await AddActionErrorLog(actionId, "Не найден заказ в добавлении изменений");
				return false;
			}
			// A single addition without components rejects the whole report before any write.
			if (raport.OrderAddition.Any(x => x.AdditionComponents == null))
			{
				await AddActionErrorLog(actionId, "Не найден ни один компонент в заказе");
				return false;
			}


			var manufactories = _sphereContext.PpManufactoryComprasions.ToDictionary(x => x.ParserManufactory, y => y.PlanManufactory);
			foreach (var orderAddition in raport.OrderAddition)
			{
				// Groups each addition's components by Code, then keys each group by the plan
				// manufactory mapped from CehSender. An unknown sender, or two rows with one code
				// and sender, throws.
				var additionComponent = orderAddition.AdditionComponents.GroupBy(x => x.Code)
					.ToDictionary(x => x.Key, y => y.ToDictionary(z => manufactories[z.CehSender], i => i));
				foreach(var component in additionComponent)
				{ 
					// Loads this code's components from the order's actual plan, grouped by
					// product name and then by responsible manufactory name; duplicates in either
					// key throw.
					var planComponent = _sphereContext.PpProdPlan
						.Where(x => x.OrderNumber == orderAddition.OrderNumber && x.IsActual == true)
						.Include(x => x.Kits)
						.ThenInclude(x => x.Components)
						.ThenInclude(x => x.Product)
						.SelectMany(x => x.Kits)
						.SelectMany(x => x.Components)
						.Where(x => x.Product.Code == component.Key)
						.ToArray()
						.GroupBy(x => x.Product.Name)
						.ToDictionary(
							x => x.Key,
							y => y.ToDictionary(z => z.RespManufactory.Name, i => i));
					// A code missing from the actual plan is only reported to the console and
					// skipped; no error row is written for it.
					if (!planComponent.Any())
					{
						Console.WriteLine("Компонент не найден в действующем плане.Корректировка для этого компонента добавлена не будет!");
						continue;
					}
					foreach (var ccomp in component.Value)
					{
						// A key absent from either level of the lookup throws
						// KeyNotFoundException.
						var prodPlanComponent = planComponent[ccomp.Key][orderAddition.CehHead];
						var raportComponent = ccomp.Value;
						// Only a differing count is recorded. For example, a plan count of 10 and
						// a NeedToBuy of 8 log Count 10 and NewCount 8 with change type 1, and set
						// the component to 8.
						if (raportComponent.NeedToBuy != prodPlanComponent.Count)
						{
							var changeLog = new Data.Models.PpPlanChangeLog
							{
								Component = prodPlanComponent,
								Code = raportComponent.Code,
								Count = prodPlanComponent.Count,
								NewCount = raportComponent.NeedToBuy,
								ChangeDate = DateTime.UtcNow,
								ChangeTypeId = 1,
								ActionId = actionId,
								Comment = raportComponent.CompleteCause
							};
							prodPlanComponent.Count = raportComponent.NeedToBuy;
							_sphereContext.PpPlanChangeLog.Add(changeLog);
							// Saved here so the change log gets its Id before the history row
							// refers to it through ComPlanLogId.
							await _sphereContext.SaveChangesAsync(ct);
							var raportHistory = new Data.Models.PpRaportHistory
							{
								CehTypeChiefer = raportComponent.CehTypeChiefer,
								CehTypeChiefFio = raportComponent.CehTypeChiefFio,
								CehTypeOfEnding = raportComponent.CehTypeOfEnding,
								CompleteReasonId = manufactories[raportComponent.CompleteReason],
								Datetime = raport.Datetime,
								NeedToBuy = raportComponent.NeedToBuy,
								ComPlanLogId = changeLog.Id
							};
							_sphereContext.PpRaportHistory.Add(raportHistory);
						}
					}
					// History rows and count updates are saved once per code.
					await _sphereContext.SaveChangesAsync(ct);
				}
			}
			return await CloseAction(actionId, ct);
		}

		/// <summary>
		/// Stores a plan exactly as given, with no checks, then closes the action. The plan is
		/// saved before CloseAction runs.
		/// </summary>
		public async Task<bool> AddProductionPlan(Data.Models.ProdPlan plan, int actionId, CancellationToken ct)
		{
			_sphereContext.PpProdPlans.Add(plan);
			await _sphereContext.SaveChangesAsync(ct);
			return await CloseAction(actionId, ct);
		}

		/// <summary>
		/// Flattens every kit component into one row with its plan's order number and head
		/// manufactory and its kit's counters. The rows are not tracked, and args decide paging,
		/// filtering and sorting.
		/// </summary>
		public async Task<IEnumerable<Data.ProductionPlanning.ProdComponentObject>> GetAllOrdersLazy(Data.Extensions.LazyLoadArgs args,
			CancellationToken ct)
		{

			return await _sphereContext.PpProdPlanKitComponent.AsNoTracking()
				.Select(x => new Data.ProductionPlanning.ProdComponentObject()
				{
					OrderNumber = x.ProdPlanKit.PpProdPlan.OrderNumber,
					UHD = x.ProdPlanKit.PpProdPlan.HeadManufactory.Name,
					NozzleType = x.ProdPlanKit.CeTypeCode,
					ReceiptDate = x.ProdPlanKit.ReceiptDate,
					DailyPlan = x.ProdPlanKit.DailyPlan,
					Code = x.Product.Code,
					Name = x.Product.Name,
					NotCompletedKitsCount = x.ProdPlanKit.NotCompletedKits,
					AllKitsCount = x.ProdPlanKit.AllKits,
					KitComponentsCount = x.ProdPlanKit.AllComponentsCount,
					KitCount = x.ProdPlanKit.Count,
					Count = x.Count,
					ReceiptCountFact = x.ReceiptCountFact,
					ConsCount = x.ConsCount,
					ResponsibleManufacturing = x.RespManufactory.Name,
					IsPayed = x.IsPayed,
					OrderTypeId = x.OrderTypeId,
					TypeId = (Data.ProductionPlanning.ComponentType?)x.TypeId
				})
				.LazyLoadAsync(args, ct);
		}

		/// <summary>
		/// Builds one row per product by summing over its kit components. Kit counters are added
		/// once per component, so a kit with NotCompletedKits 4 that holds the product in two
		/// components adds 8. Amount is the consumption count plus the daily report count.
		/// </summary>
		public async Task<IEnumerable<Data.ProductionPlanning.PpRemainsSum>> GetRemainsSumLazy(
			Data.Extensions.LazyLoadArgs args,
			CancellationToken ct)
		{
			return await _sphereContext.PpProducts.AsNoTracking()
				.Select(x => new
				{
					NotCompletedKitsCount = x.PpProdPlanKitComponent.Sum(z => z.ProdPlanKit.NotCompletedKits),
					AllKitsCount = x.PpProdPlanKitComponent.Sum(z => z.ProdPlanKit.AllKits),
					KitComponentsCount = x.PpProdPlanKitComponent.Sum(z => z.ProdPlanKit.AllComponentsCount),
					Kits = x.PpProdPlanKitComponent.Sum(z => z.ProdPlanKit.Count),
					x.Code,
					x.Name,
					Count = x.PpProdPlanKitComponent.Sum(p => p.Count),
					ConsCount = x.PpConComponents.Sum(p => p.Count),
					ReceiptCountFact = x.PpDailyRaport.Sum(p => p.Count),
					Amount = x.PpConComponents.Sum(p => p.Count) +
							 x.PpDailyRaport.Sum(p => p.Count),
					DailyPlan = x.PpProdPlanKitComponent.Sum(z => z.ProdPlanKit.DailyPlan)

				})
				.OrderByDescending(x => x.NotCompletedKitsCount)
				.Select(x => new Data.ProductionPlanning.PpRemainsSum
				{
					Code = x.Code,
					Count = x.Count,
					ConsCount = x.ConsCount,
					ReceiptCountFact = x.ReceiptCountFact,
					Amount = x.Amount,
					Name = x.Name,
					AllKitsCount = x.AllKitsCount,
					KitComponentsCount = x.KitComponentsCount,
					KitsCount = x.Kits,
					DailyPlan = x.DailyPlan,
					NotCompletedKitsCount = x.NotCompletedKitsCount
				})
				.LazyLoadAsync(args, ct);
		}

		/// <summary>
		/// Uses the same projection as GetAllOrdersLazy so the same args select the same rows; keep
		/// the two in step.
		/// </summary>
		public async Task<int?> GetRecordsCount(Data.Extensions.LazyLoadArgs args, CancellationToken ct)
		{
			return await _sphereContext.PpProdPlanKitComponent.AsNoTracking()
				.Select(x => new Data.ProductionPlanning.ProdComponentObject()
				{
					OrderNumber = x.ProdPlanKit.PpProdPlan.OrderNumber,
					UHD = x.ProdPlanKit.PpProdPlan.HeadManufactory.Name,
					NozzleType = x.ProdPlanKit.CeTypeCode,
					ReceiptDate = x.ProdPlanKit.ReceiptDate,
					DailyPlan = x.ProdPlanKit.DailyPlan,
					Code = x.Product.Code,
					Name = x.Product.Name,
					NotCompletedKitsCount = x.ProdPlanKit.NotCompletedKits,
					AllKitsCount = x.ProdPlanKit.AllKits,
					KitComponentsCount = x.ProdPlanKit.AllComponentsCount,
					KitCount = x.ProdPlanKit.Count,
					Count = x.Count,
					ReceiptCountFact = x.ReceiptCountFact,
					ConsCount = x.ConsCount,
					ResponsibleManufacturing = x.RespManufactory.Name,
					IsPayed = x.IsPayed,
					OrderTypeId = x.OrderTypeId,
					TypeId = (Data.ProductionPlanning.ComponentType?)x.TypeId
				}).LazyGetCountAsync(args, ct);
		}

		/// <summary>
		/// Counts one row per product, like GetRemainsSumLazy. The projection fills only Code and
		/// Name.
		/// </summary>
		public async Task<int?> GetRemainsSumCount(Data.Extensions.LazyLoadArgs args, CancellationToken ct)
		{
			var count = await _sphereContext.PpProducts.AsNoTracking()
				.Select(x => new Data.ProductionPlanning.PpRemainsSum()
				{
					Code = x.Code,
					Name = x.Name
				}).LazyGetCountAsync(args, ct);
			return count;
		}

		/// <summary>
		/// Filters, searches and sorts the kit components by args, but only the weight aggregate is
		/// computed, and only when args is not null. Any failure yields an empty aggregate.
		/// </summary>
		public async Task<Data.ProductionPlanning.ProdPlanSummary> GetFilterSummary(Data.Extensions.LazyLoadArgs args,
			CancellationToken ct)
		{
			var q = _sphereContext.PpProdPlanKitComponent.AsNoTracking().AsQueryable()
			.LazyFilter(args)
			.LazySearch(args)
			.LazySort(args)
			.Select(x => new Data.ProductionPlanning.ProdPlanSummary
			{
				Amount_center = x.ConsCount,
				KitsCount = x.Count,
				Amount = x.Count - x.ReceiptCountFact,
				CenterAmount = x.ConsCount,
				NotCompletedKits = x.ProdPlanKit.NotCompletedKits,
				Position = new Position()
				{
					Code = x.Product.Code,
					Name = x.Product.Name
				},
				WeightKg = x.Product.Weight
			});

			var summary = new Data.ProductionPlanning.ProdPlanSummary();

			if (args != null)
			{
				try
				{
					var selector = q.Select(p => p.WeightKg);

					var exp = LazyLoadExtension.GetMinMaxAvgAggregate<decimal>();
					var p = LazyLoadExtension.AggregateParameter;
					// The compiled delegate takes an IEnumerable, so passing it the query pulls
					// the weights into memory before aggregating.
					var func = Expression.Lambda<Func<IEnumerable<decimal>, AggregateObject<decimal>>>(exp, p).Compile();

					summary.Weight = func(selector);
				}
				catch (Exception)
				{
					summary.Weight = new AggregateObject<decimal>();
				}
			}
			return summary;
		}

		/// <summary>
		/// Counts distinct dates across three sources, because Union drops repeated values. The
		/// first source matches any change whose trimmed, lower-cased OrderDecNum contains the
		/// order number, so "12" also matches "a-123". The second takes every report history joined
		/// to a product, with no order filter. The third takes ПТО reports of plans of this order.
		/// </summary>
		public async Task<int?> GetReceiptsHistoryRecordsCount(Data.ProductionPlanning.ProdComponentObject comp,
			CancellationToken ct)
		{
			var count = await _sphereContext.PpPlanChangeComponent
				.Where(x => x.OrderDecNum.Trim().ToLower().Contains(comp.OrderNumber.Trim().ToLower()))
				.Join(_sphereContext.PpPlanChangeComponentProd, pc => pc.Code, pcp => pcp.Code,
					(pc, pcp) => new { pc, pcp })
				.Join(_sphereContext.PpProdPlanKitComponent, pc => pc.pc.ProductsPlanKit.ProdPlanKit.Code,
					x => x.ProdPlanKit.Code, (pc, pp) => pc)
				.Select(x => x.pc.Datetime.Value)
				.Union(
					_sphereContext.PpRaportHistory
						.Join(_sphereContext.PpPlanChangeLog, ph => ph.ComPlanLogId, pcl => pcl.Id,
							(ph, pcl) => new { ph, pcl })
						.Join(_sphereContext.PpProducts, pcl => pcl.pcl.Code, p => p.Code,
							(phpcl, p) => new { phpcl, p })
						.Select(x => x.phpcl.ph.Datetime.Value)
				)
				.Union(
					_sphereContext.PpRaportHistory
						.Join(_sphereContext.PpPlanChangeLog,
							ph => ph.ComPlanLogId, pcl => pcl.Id, (ph, pcl) => new { ph, pcl })
						.Join(_sphereContext.PpProdPlanKitComponent, ph => ph.pcl.ComponentId, x => x.Id,
							(ph, pc) => new { ph, pc })
						.Join(_sphereContext.PpProdPlan, ph => ph.pc.ProdPlanKit.Code, pp => pp.Code,
							(ph, pp) => new { ph, pp })
						.Where(x =>
							x.ph.ph.ph.CompleteReason.Name == "ПТО" && x.pp.OrderNumber == comp.OrderNumber)
						.Select(x => x.ph.ph.ph.Datetime.Value)
				)
				.LazyGetCountAsync(null, ct);
			return count;
		}

		/// <summary>
		/// Loads three lists with empty args and concatenates them: old component changes, report
		/// changes of this order, then this order's ПТО reports. A ПТО report of this order appears
		/// in both of the last two lists.
		/// </summary>
		public async Task<IEnumerable<PlanComponentLog>> GetReceiptsHistory(Data.ProductionPlanning.ProdComponentObject comp,
			CancellationToken ct)
		{
			var args = new Data.Extensions.LazyLoadArgs()
			{
			};
			// Takes the same old changes as the first source of the count, but as rows rather than
			// distinct dates.
			var oldChanges = await _sphereContext.PpPlanChangeComponent
				.Where(x => x.OrderDecNum.Trim().ToLower().Contains(comp.OrderNumber.Trim().ToLower()))
				.Join(_sphereContext.PpPlanChangeComponentProd, pc => pc.Code, pcp => pcp.Code,
					(pc, pcp) => new { pc, pcp })
				.Join(_sphereContext.PpProdPlanKitComponent, pc => pc.pc.ProductsPlanKit.ProdPlanKit.Code,
					x => x.ProdPlanKit.Code, (pc, pp) => pc)
				.Select(x => new PlanComponentLog()
				{
					Comment = x.pc.Description,
					Date = x.pc.Datetime.Value,
					Code = x.pc.Code,
					Name = x.pc.ProductsPlanKit.Name,
					PrCount = x.pc.NewCount,
					ProdPlanOrderNumber = comp.OrderNumber,
					ProductionCountStat = x.pc.Count,
					PrProvider = x.pc.ChangeType.Name,
					ReceiptProdManName = x.pc.ProductsPlanKit.ProdPlanKit.ProdPlan.HeadManufactory.Name,
					ReceiptProdManProvider = x.pc.ProductsPlanKit.Name
				})
				.LazyLoadAsync(args, ct);
			// Only changes of components in a plan of this order.
			var newChanges = await _sphereContext.PpRaportHistory
				.Join(_sphereContext.PpPlanChangeLog, ph => ph.ComPlanLogId, pcl => pcl.Id,
					(ph, pcl) => new { ph, pcl })
				.Where(x => _sphereContext.PpProdPlan.Any(pp => pp.Code == x.pcl.Component.ProdPlanKit.Code && pp.OrderNumber == comp.OrderNumber))
				.Join(_sphereContext.PpProducts, pcl => pcl.pcl.Code, p => p.Code,
					(phpcl, p) => new { phpcl, p })
				.Select(x => new PlanComponentLog()
				{
					Comment = x.phpcl.ph.CompleteReason.Name,
					Date = x.phpcl.ph.Datetime.Value,
					Code = x.p.Code,
					Name = x.p.Name,
					NewCount = x.phpcl.ph.NeedToBuy,
					PrCount = x.phpcl.ph.NeedToBuy,
					ProdPlanOrderNumber = comp.OrderNumber,
					ProductionCountStat = x.phpcl.ph.NeedToBuy,
					PrProvider = x.phpcl.ph.CehTypeChiefFio,
					ReceiptProdManName = x.phpcl.ph.CompleteReason.Name,
				})
				.LazyLoadAsync(args, ct);
			// Reaches the plan through the logged component's kit and keeps only reports whose
			// completion reason is ПТО.
			var newRaports = await _sphereContext.PpRaportHistory
				.Join(_sphereContext.PpPlanChangeLog,
					ph => ph.ComPlanLogId, pcl => pcl.Id, (ph, pcl) => new { ph, pcl })
				.Join(_sphereContext.PpProdPlanKitComponent, ph => ph.pcl.ComponentId, x => x.Id,
					(ph, pc) => new { ph, pc })
				.Join(_sphereContext.PpProdPlan, ph => ph.pc.ProdPlanKit.Code, pp => pp.Code,
					(ph, pp) => new { ph, pp })
				.Where(x =>
					x.ph.ph.ph.CompleteReason.Name == "ПТО" && x.pp.OrderNumber == comp.OrderNumber)
				.Select(x => new PlanComponentLog()
				{
					Comment = x.ph.ph.ph.CompleteReason.Name,
					Date = x.ph.ph.ph.Datetime.Value,
					Code = x.ph.ph.pcl.Code,
					Name = x.ph.ph.pcl.Product.Name,
					NewCount = x.ph.ph.ph.NeedToBuy,
					PrCount = x.ph.ph.ph.NeedToBuy,
					ProdPlanOrderNumber = comp.OrderNumber,
					ProductionCountStat = x.ph.pc.Count,
					PrProvider = x.ph.ph.ph.CehTypeChiefFio,
					ReceiptProdManName = x.ph.ph.ph.CehTypeChiefer,
					ReceiptProdManProvider = x.pp.HeadManufactory.Name
				})
				.LazyLoadAsync(args, ct);
			// Entries are not sorted by date; they keep the order of the three lists.
			return oldChanges.Concat(newChanges).Concat(newRaports);
		}

		/// <summary>
		/// Counts distinct change dates from old component changes and from plan changes of this
		/// order. Union collapses equal dates, so the number can be below the count of listed rows.
		/// </summary>
		public async Task<int?> GetChangeHistoryRecordsCount(Data.ProductionPlanning.ProdComponentObject comp,
			CancellationToken ct)
		{
			var count = await _sphereContext.PpPlanChangeComponent
				.Where(x => x.OrderDecNum.Trim().ToLower().Contains(comp.OrderNumber.Trim().ToLower()))
				.Join(_sphereContext.PpPlanChangeComponentProd, pc => pc.Code, pcp => pcp.Code,
					(pc, pcp) => new { pc, pcp })
				.Join(_sphereContext.PpProdPlanKitComponent, pc => pc.pc.ProductsPlanKit.ProdPlanKit.Code,
					x => x.ProdPlanKit.Code, (pc, pp) => pc)
				.Select(x => x.pc.Datetime.Value)
				.Union(
					_sphereContext.PpProdPlanChange
						.Join(_sphereContext.PpProdPlanKitComponent, ppcp => ppcp.ProdPlanKitCompId,
							ppc => ppc.Id, (ppcp, ppc) => new { ppcp, ppc })
						.Join(_sphereContext.PpProdPlan, ppcp => ppcp.ppc.ProdPlanKit.Code, ppc => ppc.Code,
							(c, pp) => new { c, pp })
						.Where(x => x.pp.OrderNumber == comp.OrderNumber)
						.Select(x => x.c.ppcp.ChangeDate.Value)
				)
				.Union(
					_sphereContext.PpProdPlanChange
						.Join(_sphereContext.PpProdPlanKitComponent, ppcp => ppcp.ProdPlanKitCompId,
							ppc => ppc.Id, (ppcp, ppc) => new { ppcp, ppc })
						.Join(_sphereContext.PpProdPlan, ppcp => ppcp.ppc.ProdPlanKit.Code, ppc => ppc.Code,
							(c, pp) => new { c, pp })
						.Where(x => x.pp.OrderNumber == comp.OrderNumber)
						.Select(x => x.c.ppcp.ChangeDate.Value)
				)
				.LazyGetCountAsync(null, ct);
			return count;
		}

		/// <summary>
		/// Returns old changes, filled with zeros and nulls where the old rows have no value,
		/// followed by plan changes of this order with their change type and dates.
		/// </summary>
		public async Task<IEnumerable<Data.Models.PpChangeHistory>> GetChangeHistory(Data.ProductionPlanning.ProdComponentObject comp,
			CancellationToken ct)
		{
			var args = new Data.Extensions.LazyLoadArgs()
			{
			};
			var oldHistory = await _sphereContext.PpPlanChangeComponent
				.Where(x => x.OrderDecNum.Trim().ToLower().Contains(comp.OrderNumber.Trim().ToLower()))
				.Join(_sphereContext.PpPlanChangeComponentProd, pc => pc.Code, pcp => pcp.Code,
					(pc, pcp) => new { pc, pcp })
				.Join(_sphereContext.PpProdPlanKitComponent, pc => pc.pc.ProductsPlanKit.ProdPlanKit.Code,
					x => x.ProdPlanKit.Code, (pc, pp) => pc)
				.Select(x => new Data.Models.PpChangeHistory
				{
					Id = x.pc.Id,
					ProductName = x.pc.ProductsPlanKit.Name,
					Code = x.pc.Code,
					Count = x.pc.NewCount,
					ComponentChangeDate = null,
					ComponentChangeId = 0,
					ConsCount = 0,
					ConsNumber = x.pc.ProductsPlanKit.ConsNumber,
					CurrentDate = null,
					Description = x.pc.ProductsPlanKit.Name,
					OrderNumber = x.pc.ProductsPlanKit.ProdPlanKit.ProdPlan.OrderNumber,
					OrderPriority = null,
					ReceiptCountFact = x.pc.ProductsPlanKit.ReceiptCountFact,
					ResponsibleManufactory = x.pc.ProductsPlanKit.Name
				})
				.LazyLoadAsync(args, ct);
			// Joins each plan change to its kit component and keeps those whose kit belongs to a
			// plan with this order number.
			var newChanges = await _sphereContext.PpProdPlanChange
				.Join(_sphereContext.PpProdPlanKitComponent, ppcp => ppcp.ProdPlanKitCompId, ppc => ppc.Id,
					(ppcp, ppc) => new { ppcp, ppc })
				.Join(_sphereContext.PpProdPlan, ppcp => ppcp.ppc.ProdPlanKit.Code, ppc => ppc.Code,
					(c, pp) => new { c, pp })
				.Where(x => x.pp.OrderNumber == comp.OrderNumber)
				.Select(x => new Data.Models.PpChangeHistory
				{
					Id = x.c.ppcp.Id,
					ProductName = x.c.ppcp.ProdPlanKitComp.Product.Name,
					Code = x.c.ppcp.ProdPlanKitComp.Code,
					Count = x.c.ppcp.NewCount,
					ComponentChangeDate = x.c.ppcp.ChangeDate.Value,
					ComponentChangeId = x.c.ppcp.ChangeTypeId,
					ConsCount = 0,
					ConsNumber = x.c.ppcp.ProdPlanKitComp.ConsNumber,
					CurrentDate = null,
					Description = x.c.ppcp.ProdPlanKitComp.ProdPlanKit.ProdPlan.HeadManufactory.Name,
					OrderNumber = x.c.ppcp.ProdPlanKitComp.ProdPlanKit.ProdPlan.OrderNumber,
					OrderPriority = null,
					ReceiptCountFact = x.c.ppcp.ProdPlanKitComp.ReceiptCountFact,
					ResponsibleManufactory = x.c.ppcp.ProdPlanKitComp.RespManufactory.Name,
					ChangeType = x.c.ppcp.ChangeType,
				})
				.LazyLoadAsync(args, ct);
			// Each plan change is listed once, with its new count, as the count takes those rows
			// once.
			return oldHistory.Concat(newChanges);
		}
	}
}
