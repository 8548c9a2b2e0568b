create table if not exists t_cfg
(
    shop_id varchar(50) primary key,
    evmetor_prod_type varchar(50)
);

create table if not exists t_member
(
    shop_id varchar(50) not null,
    card_no varchar(50) not null,
    mem_name varchar(100),
    primary key (shop_id, card_no)
);

create table if not exists t_member_yun
(
    shop_id varchar(50) not null,
    card_no varchar(50) not null,
    mem_name varchar(100),
    primary key (shop_id, card_no)
);
