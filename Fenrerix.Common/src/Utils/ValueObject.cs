namespace Fenrerix.Common.Utils
{
   /// <summary>
   /// Equality by value: two objects of the same type are equal when their equality components are.
   /// </summary>
   public abstract class ValueObject
   {
      protected abstract IEnumerable<object> GetEqualityComponents();

      public override bool Equals(object obj)
      {
         if (obj is null || obj.GetType() != GetType())
         {
            return false;
         }

         return GetEqualityComponents().SequenceEqual(((ValueObject)obj).GetEqualityComponents());
      }

      public override int GetHashCode()
      {
         return GetEqualityComponents().Aggregate(1, (hash, component) => HashCode.Combine(hash, component));
      }

      public static bool operator ==(ValueObject left, ValueObject right) => Equals(left, right);

      public static bool operator !=(ValueObject left, ValueObject right) => !Equals(left, right);
   }
}
