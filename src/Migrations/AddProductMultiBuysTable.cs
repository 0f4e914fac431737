using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LittleShop.Migrations
{
    /// <inheritdoc />
    public partial class AddProductMultiBuysTable : Migration
    {
        
    }
}
