namespace Pelrinor.Sphere.Api.Main.Extensions.ModelsExtesions;

/// <summary>
/// Узел дерева: запись, её ключ, подпись и дочерние узлы
/// </summary>
public class TreeNode<T>
{
    public int Key { get; set; }

    public string Label { get; set; }

    public T Data { get; set; }

    public List<TreeNode<T>> Children { get; set; } = new();
}

public static class TreeNodeExt
{
    /// <summary>
    /// Строит дерево из плоского списка: узел с родителем из списка становится его дочерним узлом,
    /// остальные (родитель null или не найден) возвращаются как корни, в порядке списка.
    /// </summary>
    public static IEnumerable<TreeNode<T>> ToTreeNodes<T>(this IEnumerable<T> items, Func<T, int> key, Func<T, int?> parentKey, Func<T, string> label)
    {
        var nodes = items.Select(x => new TreeNode<T> { Key = key(x), Label = label(x), Data = x }).ToList();
        var byKey = nodes.GroupBy(x => x.Key).ToDictionary(x => x.Key, x => x.First());
        var roots = new List<TreeNode<T>>();

        foreach (var node in nodes)
        {
            if (parentKey(node.Data) is int parent && parent != node.Key && byKey.TryGetValue(parent, out var parentNode))
                parentNode.Children.Add(node);
            else
                roots.Add(node);
        }

        return roots;
    }
}
