namespace Moonlit.RedisClient
{
    /// <summary>
    /// One field of a Redis hash and its value.
    /// </summary>
    public class HashItem
    {
        public HashItem(string field, string value)
        {
            Field = field;
            Value = value;
        }

        public string Field { get; }

        public string Value { get; }
    }
}
