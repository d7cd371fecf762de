// Stand-in for CerebellumRestLib (task server client): list results and request parameters.
using System.Collections.Generic;

namespace CerebellumRestLib.Models.Base
{
    public class CountableList<T>
    {
        public CountableList()
        {
        }

        public CountableList(List<T> list, int count)
        {
            List = list;
            Count = count;
        }

        public int Count { get; set; }
        public List<T> List { get; set; } = new();
    }

    public class ItemsList<T>
    {
        public int Count { get; set; }
        public List<T> Items { get; set; } = new();
    }
}

namespace CerebellumRestLib.Models.RequestParams
{
    public class ClusterListRequest
    {
        public int Limit { get; init; } = 100;
    }

    public class ContractListRequest
    {
        public int Limit { get; init; } = 100;
    }

    public class MappingListRequest
    {
        public int Limit { get; init; } = 100;
    }
}
