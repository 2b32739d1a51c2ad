using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Dbo.Aggregators;
using Pelrinor.Sphere.Api.Data.Enums;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Constants;
using Pelrinor.Sphere.Api.Main.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository {
    /// <summary>
    /// Репозиторий договоров.
    /// </summary>
    public partial class ContractsRepository {
        /// <summary>
        /// Получить количество договоров удовлетворяющих запросу.
        /// </summary>
        /// <param name="filter">Фильтр выборки.</param>
        /// <param name="userUid">Идентификатор пользователя для которого производится выборка.</param>
        /// <param name="ct"><see cref="CancellationToken" />.</param>
        /// <returns>Количество удовлетворяющих запросу договоров.</returns>
        public async Task<int?> GetCountAsync ( DocContractFilter filter, Guid? userUid, CancellationToken ct ) {
            filter.ThrowIfNull ( nameof ( filter ) );

            IQueryable<ContractFilterAggregator> contracts;
            contracts = from c in _dataManager.Contracts
                            join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                            join legal in _dataManager.Companies on c.IdClient equals legal.Id
                            join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                            select new ContractFilterAggregator()
                            { Contract = c, ContractType = cType, Legal = legal, Contractor = contr };
            // если фильтруем по пользователю - получаем только контракты связанные с пользователем из фильтра
            // в противном случае - получаем все
            if ( filter.FilterByUsers != null && filter.FilterByUsers.Any ( ) ) {
                // получили контракты привязанные к пользователю
                // через контрагента или заказчика!
                var contractsByUsers = await ( from c in _dataManager.Contracts
                                                join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                                                join legal in _dataManager.Companies on c.IdClient equals legal.Id
                                                join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                                                join p in _dataManager.Persons on new { IdCompany = c.IdContractor, IdUser = userUid } equals new { IdCompany = p.IdCompany, IdUser = (Guid?) p.IdUser }
                                                where !p.IsDeleted
                                                join p1 in _dataManager.Persons on new { IdCompany = c.IdClient, IdUser = userUid } equals new { IdCompany = p1.IdCompany, IdUser = (Guid?) p1.IdUser }
                                                where !p1.IsDeleted
                                                select new { c, cType, legal, contr, p, p1 } ).Select ( ag => new ContractFilterAggregator { Contract = ag.c, ContractType = ag.cType, Legal = ag.legal, Contractor = ag.contr } ).ToArrayAsync ( ct );
                // а еще получили все контракты в которых юзер указан как контактное лицо
                var contacts =
                    from c in _dataManager.Contracts
                    join contact in _dataManager.Contacts on c.Id equals contact.IdContract
                    join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                    join legal in _dataManager.Companies on c.IdClient equals legal.Id
                    join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                    where contact.IdUser == userUid
                    select new ContractFilterAggregator() { Contract = c, ContractType = cType, Legal = legal, Contractor = contr };
                // объединяем и если выборка не пуста - делаем запрос пересекающимся с теми контрактами которые перечислил пользователь в фильтре
                var contQuery = ( from c in contractsByUsers.Concat ( await contacts.ToArrayAsync ( ct ) )
                                        where c.Contract.Id.In ( filter.FilterByUsers )
                                        select c.Contract.Id ).ToArray ( );
                if ( contQuery is null ) return null;
                if ( contQuery.Length != 0 )
                    contracts = from c in contracts
                                where c.Contract.Id.In ( contQuery )
                                select c;
            }
            // фильтр по пользователю завершен
            return await ((ApplyFilter ( contracts, filter )).CountAsync ( ct ));
        }

        /// <summary>
        /// Получить предоставленную информацию о всех договорах.
        /// </summary>
        /// <param name="filter">Фильтр выборки.</param>
        /// <param name="userUid">Идентификатор пользователя для которого производится выборка.</param>
        /// <param name="args">Параметры для отложенной выборки данных.</param>
        /// <param name="ct"><see cref="CancellationToken" />.</param>
        /// <returns>Сведения о запрошенных договорах.</returns>
        public async Task<IEnumerable<DocContractView>> GetAsync(DocContractFilter filter, Guid? userUid, LazyLoadArgs args, CancellationToken ct)
        {
            // если фильтруем по пользователю - получаем только контракты связанные с пользователем из фильтра
            // в противном случае - получаем все
            IQueryable<ContractFilterAggregator> contracts;
            contracts = from c in _dataManager.Contracts
                            join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                            join legal in _dataManager.Companies on c.IdClient equals legal.Id
                            join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                        select new ContractFilterAggregator()
                        { Contract = c, ContractType = cType, Legal = legal, Contractor = contr };
            if (filter.FilterByUsers != null && filter.FilterByUsers.Any())
            {
                // получили контракты привязанные к пользователю
                // через контрагента или заказчика!
                var contractsByUsers = await (from c in _dataManager.Contracts
                                                join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                                                join legal in _dataManager.Companies on c.IdClient equals legal.Id
                                                join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                                                join p in _dataManager.Persons on
                                                new { IdCompany = c.IdContractor, IdUser = userUid } equals
                                                new { IdCompany = p.IdCompany, IdUser = (Guid?)p.IdUser }
                                                where !p.IsDeleted
                                                join p1 in _dataManager.Persons on
                                                new { IdCompany = c.IdClient, IdUser = userUid } equals
                                                new { IdCompany = p1.IdCompany, IdUser = (Guid?)p1.IdUser }
                                                where !p1.IsDeleted
                                                select new { c, cType, legal, contr, p, p1 }
                                                ).Select(ag => new ContractFilterAggregator() { Contract = ag.c, ContractType = ag.cType, Legal = ag.legal, Contractor = ag.contr }).ToArrayAsync(ct);
                // а еще получили все контракты в которых юзер указан как контактное лицо
                var contacts =
                    from c in _dataManager.Contracts
                    join contact in _dataManager.Contacts on c.Id equals contact.IdContract
                    join cType in _dataManager.ContractTypes on c.IdType equals cType.Id
                    join legal in _dataManager.Companies on c.IdClient equals legal.Id
                    join contr in _dataManager.Companies on c.IdContractor equals contr.Id
                    where contact.IdUser == userUid
                    select new ContractFilterAggregator() { Contract = c, ContractType = cType, Legal = legal, Contractor = contr };
                // объединяем и если выборка не пуста - делаем запрос пересекающимся с теми контрактами которые перечислил пользователь в фильтре
                var contQuery = (from c in contractsByUsers.Concat(await contacts.ToArrayAsync(ct))
                                        where c.Contract.Id.In(filter.FilterByUsers)
                                        select c.Contract).Distinct().ToArray();
                if (contQuery != null && contQuery.Length > 0)
                    contracts = from c in contracts
                        where c.Contract.Id.In(contQuery.Select(q => q.Id))
                    select c;
            }
            // фильтр по пользователю завершен
            var result = (await ApplyFilter(contracts, filter, args).ToArrayAsync(ct))
                    .Select ( c => new DocContractView ( _dataManager,
                                                          c.Contract,
                                                          c.Contractor,
                                                          c.Legal,
                                                          c.ContractType,
                                                          true ) );
            return result;
        }
    }
}
