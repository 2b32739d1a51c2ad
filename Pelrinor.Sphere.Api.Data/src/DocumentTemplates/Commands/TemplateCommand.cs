using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Commands
{
    /// <summary>
    /// Generic render command: Name is the placeholder key the template is filled by, Parameter is
    /// the payload; ToString yields Name only.
    /// </summary>
    public class TemplateCommand<T> : ITemplateCommand<T>
    {
        /// <summary>
        /// Name - Кодовое имя данных
        /// </summary>
        public string Name { get; set; }

        public T Parameter { get; set; }

        /// <summary>
        /// Exposes the typed payload through the non-generic interface, so commands of mixed
        /// payload types can sit in one table column.
        /// </summary>
        object ITemplateCommand.Parameter => Parameter;

        public TemplateCommand(string name, T parameter)
        {
            Name = name;
            Parameter = parameter;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Команда рендеринга для списка с буллитпоинтами
    /// </summary>
    public sealed class TemplateMarkedListCommand : TemplateCommand<IReadOnlyList<string>>
    {
        /// <summary>
        /// Parameter is always the List created in the constructor, which is why the casts below to
        /// List are valid; replacing Parameter via its public setter with another list type breaks
        /// AddValue.
        /// </summary>
        public int Count => Parameter.Count;

        public string this[int index] => Parameter[index];
        
        /// <summary>
        /// Создание команды рендеринга списка с буллитпоинтами
        /// </summary>
        /// <param name="name">Кодовое имя данных</param>
        public TemplateMarkedListCommand(string name)
            : base(name, new List<string>())
        {
        }

        /// <summary>
        /// Создание команды рендеринга списка с буллитпоинтами
        /// </summary>
        /// <param name="name">Кодовое имя данных</param>
        /// <param name="stringList">Список значений</param>
        public TemplateMarkedListCommand(string name, IEnumerable<string> stringList)
            : this(name)
        {
            ((List<string>) Parameter).AddRange(stringList.Select(x => x?.Replace("\n", " ") ?? string.Empty));
        }

        /// <summary>
        /// Newlines become spaces so each value stays one bullet; null becomes an empty string.
        /// With a format such as "- {0}" the cleaned value is inserted, so "a\nb" gives "- a b".
        /// </summary>
        public TemplateMarkedListCommand AddValue(string value, string format = null)
        {
            ((List<string>) Parameter).Add(
                string.IsNullOrEmpty(format) ? value?.Replace("\n", " ") ?? string.Empty
                    : string.Format(format, value?.Replace("\n", " ") ?? string.Empty));
            return this;
        }
    }

    /// <summary>
    /// Команда рендеринга для таблицы
    /// </summary>
    public sealed class TemplateTableCommand
        : TemplateCommand<IReadOnlyDictionary<string, IReadOnlyList<ITemplateCommand>>>
    {
        /// <summary>
        /// Column order is the dictionary's key order, which for a Dictionary with only additions
        /// follows the order of AddColumn calls.
        /// </summary>
        public IReadOnlyCollection<string> Columns
            => ((Dictionary<string, IReadOnlyList<ITemplateCommand>>) Parameter).Keys;

        #region Извлечение значений ячеек

        /// <summary>
        /// Команда для определенного столбца
        /// </summary>
        /// <param name="columnName">Имя столбца</param>
        public IReadOnlyList<ITemplateCommand> this[string columnName] => Parameter[columnName];

        /// <summary>
        /// Команды для определенной строки
        /// </summary>
        /// <param name="rowNum">Номер строки, начиная с 0</param>
        public IReadOnlyList<ITemplateCommand> this[int rowNum]
            => Parameter.Values.Select(x => x[rowNum]).ToList();

        /// <summary>
        /// Команда для определенной ячейки
        /// </summary>
        /// <param name="columnName">Имя столбца</param>
        /// <param name="rowNum">Номер строки, начиная с 0</param>
        public ITemplateCommand this[string columnName, int rowNum] => Parameter[columnName][rowNum];

        #endregion

        /// <summary>
        /// Создание команды рендеринга таблицы
        /// </summary>
        /// <param name="name">Кодовое имя данных</param>
        public TemplateTableCommand(string name)
            : base(name, new Dictionary<string, IReadOnlyList<ITemplateCommand>>())
        {
        }

        /// <summary>
        /// Метод добавляет столбец в таблицу, если столбца с таким именем не существует
        /// </summary>
        /// <param name="columnName">Имя столбца</param>
        /// <returns>Обновлённый объект <see cref="TemplateTableCommand"/></returns>
        public TemplateTableCommand AddColumn(string columnName)
        {
            // Adding an existing column is a no-op, so its cells are kept rather than reset.
            if (!Parameter.ContainsKey(columnName))
                ((Dictionary<string, IReadOnlyList<ITemplateCommand>>) Parameter).Add(columnName, new List<ITemplateCommand>());
            
            return this;
        }

        /// <summary>
        /// Установка команды в определенную ячейку, совпадающую с кодовым именем команды
        /// </summary>
        /// <param name="value">Команда рендеринга значения для ячейки таблицы</param>
        /// <param name="rowNum">Номер строчки, если не указана, то добавляется строчка в конец таблицы</param>
        /// <returns>Обновлённый объект <see cref="TemplateTableCommand"/></returns>
        /// <exception cref="InvalidOperationException">Вызывается в случае, если столбец с таким именем не существует</exception>
        public TemplateTableCommand AddOrSetValue(ITemplateCommand value, int rowNum = -1)
        {
            // The command's Name selects the column, so a cell command must be named after its
            // column.
            if (!Parameter.ContainsKey(value.Name))
                throw new InvalidOperationException($"Column \"{value.Name}\" doesn't exists");
            
            // rowNum may equal Count (append) but not exceed it; rows cannot be skipped. With 3
            // cells, rowNum 3 appends, 4 throws.
            if (Parameter[value.Name].Count < rowNum)
                throw new System.IndexOutOfRangeException(nameof(rowNum));

            // Any negative rowNum appends; otherwise the existing cell is replaced. Columns are
            // filled independently, so they may differ in length and the row indexer then throws
            // for short columns.
            if (rowNum < 0 || Parameter[value.Name].Count == rowNum)
                ((List<ITemplateCommand>) Parameter[value.Name]).Add(value);
            else
                ((List<ITemplateCommand>) Parameter[value.Name])[rowNum] = value;
            
            return this;
        }
    }
}
