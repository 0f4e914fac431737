namespace LittleShop.Models;

public class OrderItem
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductMultiBuyId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalPrice { get; set; }

    public virtual Product Product { get; set; } = null!;
    public virtual ProductMultiBuy? ProductMultiBuy { get; set; }
}
