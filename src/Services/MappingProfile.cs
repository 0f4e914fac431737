using AutoMapper;
using LittleShop.DTOs;
using LittleShop.Models;

namespace LittleShop.Services;

/// <summary>
/// The maps CustomerService and CustomerMessageService use.
/// </summary>
public class MappingProfile : Profile
{
    public MappingProfile()
    {
        CreateMap<Customer, CustomerDto>();
        CreateMap<CreateCustomerDto, Customer>();
        CreateMap<UpdateCustomerDto, Customer>()
            .ForAllMembers(opt => opt.Condition((_, _, value) => value != null));

        CreateMap<CreateCustomerMessageDto, CustomerMessage>();
        CreateMap<CustomerMessage, CustomerMessageDto>()
            .ForMember(d => d.CustomerName, o => o.MapFrom(m => m.Customer != null ? m.Customer.DisplayName : string.Empty))
            .ForMember(d => d.OrderReference, o => o.MapFrom(m => m.OrderId.HasValue ? m.OrderId.Value.ToString().Substring(0, 8) : null))
            .ForMember(d => d.AdminUsername, o => o.MapFrom(m => m.AdminUser != null ? m.AdminUser.Username : null));
    }
}
