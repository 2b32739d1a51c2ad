using Pelrinor.Sphere.Api.Data.Interfaces;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api
{
    /// <summary>
    /// Results of the controllers of both programs: the Main API's (Pelrinor.Sphere.Api.Main.Controllers)
    /// and the File API's (Pelrinor.Sphere.Api.File.Controllers) reach it from this parent namespace.
    /// </summary>
    public static class ControllersExt
    {
        /// <summary>
        /// Вернуть результат без конвертации в олдовый тип
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="controller"></param>
        /// <param name="task"></param>
        /// <returns></returns>
        public static async Task<ActionResult<T>> GetResultAsync<T>(this ControllerBase controller, Task<T> task)
        {
            var data = await task;

            if (data is null)
            {
                return controller.NotFound();
            }

            return controller.GetResult(data);
        }

        /// <summary>
        /// Вернуть результат без конвертации в олдовый тип
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="controller"></param>
        /// <param name="task"></param>
        /// <returns></returns>
        public static async Task<ActionResult<IEnumerable<T>>> GetResultAsync<T>(this ControllerBase controller, Task<IEnumerable<T>> task)
        {
            var data = await task;

            if (data is null)
            {
                return controller.NotFound();
            }

            return controller.GetResult(data);
        }

        /// <summary>
        /// Вернуть результат без конвертации в олдовый тип
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="controller"></param>
        /// <param name="operationResult"></param>
        /// <returns></returns>
        public static ActionResult<T> GetResult<T>(this ControllerBase controller, T operationResult)
        {
            // Default values also count as not found: for T = int a result of 0, and for bool
            // false, return 404.
            if (operationResult == null || operationResult.Equals(default(T)))
            {
                return controller.NotFound();
            }

            (operationResult as IContainsPrivateData)?.ClearPrivateData();
            return controller.Ok(operationResult);
        }

        /// <summary>
        /// Вернуть результат без конвертации в олдовый тип
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="controller"></param>
        /// <param name="operationResult"></param>
        /// <returns></returns>
        public static ActionResult<IEnumerable<T>> GetResult<T>(this ControllerBase controller, IEnumerable<T> operationResult)
        {
            // An empty collection is not treated as missing and returns 200 with an empty array.
            if (operationResult == null)
            {
                return controller.NotFound();
            }

            operationResult = operationResult.ToList();
            (operationResult as IEnumerable<IContainsPrivateData>)?.AsParallel().ForAll(x => x?.ClearPrivateData());
            // The same sequence is serialized, so cleared items are what the client receives.
            return controller.Ok(operationResult);
        }

        /// <summary>
        /// Вернуть результат с конвертацией в олдовый тип асинхронно
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TOld"></typeparam>
        /// <param name="controller"></param>
        /// <param name="task"></param>
        /// <returns></returns>
        [System.Obsolete]
        public static async Task<ActionResult<TOld>> GetOldTypeResultAsync<T, TOld>(this ControllerBase controller, Task<T> task)
          where T : class, IOldTypeConvertable<TOld> where TOld : class
        {
            var data = await task;

            if (data is null)
            {
                return controller.NotFound();
            }

            return controller.GetOldTypeResult<T, TOld>(data);
        }

        /// <summary>
        /// Вернуть результат с конвертацией в олдовый тип асинхронно
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TOld"></typeparam>
        /// <param name="controller"></param>
        /// <param name="task"></param>
        /// <returns></returns>
        [System.Obsolete]
        public static async Task<ActionResult<IEnumerable<TOld>>> GetOldTypeResultAsync<T, TOld>(this ControllerBase controller, Task<IEnumerable<T>> task)
          where T : class, IOldTypeConvertable<TOld>
        {
            var data = await task;

            if (data is null)
            {
                return controller.NotFound();
            }

            return controller.GetOldTypeResult<T, TOld>(data);
        }

        /// <summary>
        /// Вернуть результат с конвертацией в олдовый тип
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TOld"></typeparam>
        /// <param name="controller"></param>
        /// <param name="operationResult"></param>
        /// <returns></returns>
        [System.Obsolete]
        public static ActionResult<TOld> GetOldTypeResult<T, TOld>(this ControllerBase controller, T operationResult)
          where T : class, IOldTypeConvertable<TOld> where TOld : class
        {
            if (operationResult == null)
            {
                return controller.NotFound();
            }

            (operationResult as IContainsPrivateData)?.ClearPrivateData();
            return controller.Ok(operationResult.ToOldType());
        }

        /// <summary>
        /// Вернуть результат с конвертацией в олдовый тип
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TOld"></typeparam>
        /// <param name="controller"></param>
        /// <param name="operationResult"></param>
        /// <returns></returns>
        [System.Obsolete]
        public static ActionResult<IEnumerable<TOld>> GetOldTypeResult<T, TOld>(this ControllerBase controller, IEnumerable<T> operationResult)
         where T : IOldTypeConvertable<TOld>
        {
            if (operationResult == null)
            {
                return controller.NotFound();
            }

            operationResult = operationResult.ToList();
            (operationResult as IEnumerable<IContainsPrivateData>)?.AsParallel().ForAll(x => x?.ClearPrivateData());

            var list = new List<TOld>();
            foreach (var item in operationResult)
            {
                // Null items are dropped rather than converted: three items with one null produce
                // a list of two.
                if (item != null)
                {
                    list.Add(item.ToOldType());
                }
            }

            // The response holds only converted old-type items, never the originals.
            return controller.Ok(list);
        }
    }
}
