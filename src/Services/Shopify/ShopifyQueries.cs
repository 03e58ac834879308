/*
 * Holds Shopify Admin GraphQL documents as string constants, plus a few builders that add a filter
 * or per-locale fields at run time. Shared field fragments such as VariantFields, CustomerFields
 * and OrderFields are concatenated into both the paged and the bulk version of a query, so the two
 * shapes select largely the same fields. Paged queries take $first and $after and return pageInfo
 * with hasNextPage and endCursor for cursor paging. Bulk documents are bare selections written
 * with edges/node; they are sent as the $query variable of BulkRun and then tracked with BulkById,
 * BulkCurrent or BulkCancel. The class keeps no state.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

/// <summary>GraphQL query documents used by the source mover.</summary>
public static class ShopifyQueries
{
    /// <summary>
    /// One request reads the shop settings, the running app installation with the handles of the
    /// access scopes it was granted, and the list of public API versions with their supported
    /// flags.
    /// </summary>
    public const string Shop = @"query Shop {
  shop { id name email contactEmail myshopifyDomain url primaryDomain { host url sslEnabled }
    currencyCode enabledPresentmentCurrencies weightUnit unitSystem taxesIncluded taxShipping
    ianaTimezone timezoneOffset orderNumberFormatPrefix orderNumberFormatSuffix
    customerAccountsV2 { customerAccountsVersion loginRequiredAtCheckout }
    plan { publicDisplayName partnerDevelopment shopifyPlus }
    shopAddress { address1 address2 city provinceCode countryCodeV2 zip phone }
    currencyFormats { moneyFormat moneyWithCurrencyFormat } checkoutApiSupported createdAt }
  currentAppInstallation { id app { title handle } accessScopes { handle } }
  publicApiVersions { handle displayName supported }
}";

    /// <summary>
    /// Lists every locale enabled on the shop, with flags for the primary locale and for the
    /// locales that are published.
    /// </summary>
    public const string ShopLocales = @"query ShopLocales { shopLocales { locale name primary published } }";

    /// <summary>
    /// Policies are reached through the shop object rather than through a root connection, so they
    /// come back as a plain list with no paging.
    /// </summary>
    public const string ShopPolicies = @"query ShopPolicies { shop { shopPolicies { id type title body url updatedAt } } }";

    /// <summary>Store-wide counts.</summary>
    public const string Counts = @"query Counts($ordersQuery: String) {
  productsCount { count precision } productVariantsCount { count precision } collectionsCount { count precision } customersCount { count precision }
  ordersCount(query: $ordersQuery) { count precision } locationsCount { count precision } pagesCount { count precision } blogsCount { count precision }
  discountNodesCount { count precision }
}";

    /// <summary>
    /// Each count comes back with a precision that tells whether the number is exact or only a
    /// lower bound, so callers should read both fields.
    /// </summary>
    public const string UrlRedirectsCount = @"query UrlRedirectsCount { urlRedirectsCount { count precision } }";

    /// <summary>
    /// Returns a count and precision in the same shape as UrlRedirectsCount.
    /// </summary>
    public const string GiftCardsCount = @"query GiftCardsCount { giftCardsCount { count precision } }";

    /// <summary>Count of the orders matching a filter, with the oldest of them.</summary>
    public const string OldOrdersProbe = @"query OldOrdersProbe($q: String!) { ordersCount(query: $q) { count } orders(first: 1, query: $q, sortKey: CREATED_AT) { nodes { id name createdAt } } }";

    /// <summary>Reads one customer with orders, to see whether customer personal data is readable.</summary>
    public const string PiiProbe = @"query PiiProbe { customers(first: 1, query: ""orders_count:>0"") { nodes { id firstName defaultEmailAddress { emailAddress } numberOfOrders } } }";

    /// <summary>
    /// includeInactive and includeLegacy are both true, so deactivated and legacy locations are
    /// returned as well. Location ids that appear under inventory levels or fulfillments elsewhere
    /// in this class can then be matched to a location even when it is no longer active.
    /// </summary>
    public const string Locations = @"query Locations($first: Int!, $after: String) {
  locations(first: $first, after: $after, includeInactive: true, includeLegacy: true) {
    pageInfo { hasNextPage endCursor }
    nodes { id legacyResourceId name isActive fulfillsOnlineOrders shipsInventory isFulfillmentService
      fulfillmentService { handle serviceName }
      address { address1 address2 city province provinceCode country countryCode zip phone } }
  }
}";

    /// <summary>Fields of one variant, shared by the product queries: option value links, barcodes (first 5),
    /// media (first 1) and per-location quantities.</summary>
    const string VariantFields = @"id legacyResourceId title sku position price compareAtPrice taxable inventoryQuantity inventoryPolicy availableForSale createdAt updatedAt
        selectedOptions { name value optionValue { id } }
        barcodes(first: 5) { nodes { value type } }
        media(first: 1) { nodes { id } }
        inventoryItem { id tracked requiresShipping countryCodeOfOrigin harmonizedSystemCode unitCost { amount currencyCode }
          measurement { weight { value unit } }
          inventoryLevels(first: 10) { nodes { id location { id } quantities(names: [""available"", ""on_hand"", ""committed""]) { name quantity } } } }";

    /// <summary>Non-bulk products query: variants, seo, category, featuredMedia, media (images + videos, paged at 50),
    /// metafields and collections.</summary>
    public const string ProductsPaged = @"query ProductsPaged($first: Int!, $after: String, $query: String) {
  products(first: $first, after: $after, query: $query, sortKey: ID) {
    pageInfo { hasNextPage endCursor }
    nodes {
      id legacyResourceId handle title descriptionHtml description vendor productType status tags createdAt updatedAt publishedAt
      onlineStoreUrl isGiftCard hasOnlyDefaultVariant totalInventory tracksInventory templateSuffix requiresSellingPlan
      combinedListingRole seo { title description } category { id name fullName }
      options { id name position optionValues { id name hasVariants swatch { color } } }
      featuredMedia { id }
      variants(first: 100) { pageInfo { hasNextPage endCursor } nodes {
        " + VariantFields + @"
      } }
      media(first: 50) { nodes { id alt mediaContentType status
        ... on MediaImage { image { url width height altText } mimeType }
        ... on Video { sources { url mimeType } }
        ... on ExternalVideo { embedUrl originUrl } } }
      metafields(first: 50) { nodes { id namespace key type value definition { name } } }
      collections(first: 50) { nodes { id } }
    }
  }
}";

    /// <summary>Deeper variant pages of one product (a product with over 100 variants).</summary>
    public const string ProductVariantsPaged = @"query ProductVariants($id: ID!, $first: Int!, $after: String) {
  product(id: $id) { variants(first: $first, after: $after) { pageInfo { hasNextPage endCursor } nodes {
    " + VariantFields + @"
  } } }
}";

    /// <summary>Barcodes and first media of the given variants.</summary>
    public const string VariantExtras = @"query VariantExtras($ids: [ID!]!) { nodes(ids: $ids) { ... on ProductVariant { id barcodes(first: 5) { nodes { value type } } media(first: 1) { nodes { id } } } } }";

    /// <summary>Per-location inventory levels (bulk query).</summary>
    public const string InventoryItemsBulk = @"{ inventoryItems { edges { node { id sku tracked variants { edges { node { id } } }
  inventoryLevels { edges { node { id location { id } quantities(names: [""available"", ""on_hand"", ""committed""]) { name quantity } } } } } } } }";

    /// <summary>Paged inventory items with their per-location levels.</summary>
    public const string InventoryItemsPaged = @"query InventoryItems($first: Int!, $after: String) {
  inventoryItems(first: $first, after: $after) { pageInfo { hasNextPage endCursor }
    nodes { id sku tracked variants(first: 5) { nodes { id } }
      inventoryLevels(first: 20) { nodes { id location { id } quantities(names: [""available"", ""on_hand"", ""committed""]) { name quantity } } } } }
}";

    /// <summary>
    /// Collections are sorted by ID so that cursors stay stable between pages. Each collection
    /// carries its first 250 product ids together with that connection's own pageInfo. When
    /// hasNextPage is true, the rest of the products are read through CollectionProductsPaged,
    /// using the collection id and endCursor. productsCount gives the total, which makes it
    /// possible to check the gathered ids against it.
    /// </summary>
    public const string CollectionsPaged = @"query CollectionsPaged($first: Int!, $after: String) {
  collections(first: $first, after: $after, sortKey: ID) {
    pageInfo { hasNextPage endCursor }
    nodes { id legacyResourceId handle title descriptionHtml updatedAt sortOrder templateSuffix
      image { url altText width height } seo { title description }
      ruleSet { appliedDisjunctively rules { column relation condition } }
      productsCount { count }
      products(first: 250) { pageInfo { hasNextPage endCursor } nodes { id } } }
  }
}";

    /// <summary>Deeper product pages of one collection.</summary>
    public const string CollectionProductsPaged = @"query CollectionProducts($id: ID!, $first: Int!, $after: String) {
  collection(id: $id) { products(first: $first, after: $after) { pageInfo { hasNextPage endCursor } nodes { id } } }
}";

    /// <summary>
    /// Bulk counterpart of CollectionsPaged. The nested products connection has no first argument,
    /// because a bulk result lists nested nodes as separate lines instead of pages. This form does
    /// not select productsCount or the image width and height.
    /// </summary>
    public const string CollectionsBulk = @"{ collections { edges { node { id legacyResourceId handle title descriptionHtml updatedAt sortOrder templateSuffix image { url altText } seo { title description } ruleSet { appliedDisjunctively rules { column relation condition } } products { edges { node { id } } } } } } }";

    /// <summary>Shared customer fields: marketingUpdatedAt, phone SMS consent state, verifiedEmail and defaultAddress (which address is the customer's default).</summary>
    const string CustomerFields = @"id legacyResourceId firstName lastName displayName
      defaultEmailAddress { emailAddress marketingState marketingOptInLevel marketingUpdatedAt }
      defaultPhoneNumber { phoneNumber smsMarketingConsent { state } }
      state note tags taxExempt taxExemptions verifiedEmail locale createdAt updatedAt numberOfOrders amountSpent { amount currencyCode }
      defaultAddress { id }";

    /// <summary>
    /// Address fields shared by both customer queries. Unlike the order addresses, these include
    /// id, which lets the defaultAddress id from CustomerFields be matched to one entry of
    /// addressesV2.
    /// </summary>
    const string AddressFields = @"id firstName lastName name company address1 address2 city province provinceCode country countryCodeV2 zip phone";

    /// <summary>
    /// Customers are sorted by ID and can be narrowed by the optional $query search string.
    /// Addresses are capped at the first 50 per customer, and this connection selects no pageInfo.
    /// </summary>
    public const string CustomersPaged = @"query CustomersPaged($first: Int!, $after: String, $query: String) {
  customers(first: $first, after: $after, query: $query, sortKey: ID) {
    pageInfo { hasNextPage endCursor }
    nodes { " + CustomerFields + @"
      addressesV2(first: 50) { nodes { " + AddressFields + @" } }
      companyContactProfiles { company { id name } } }
  }
}";

    /// <summary>
    /// Bulk customer pass. It selects the same shared fields as CustomersPaged, but addressesV2 is
    /// written with edges/node and has no cap. The closing string is a plain literal that ends the
    /// address node, the connection and the outer customers edges.
    /// </summary>
    public const string CustomersBulk = @"{ customers { edges { node { " + CustomerFields + @"
      companyContactProfiles { company { id name } }
      addressesV2 { edges { node { " + AddressFields + " } } } } } } }";

    /// <summary>Order fields shared by the order queries.</summary>
    const string OrderFields = @"id legacyResourceId name number confirmationNumber createdAt processedAt updatedAt cancelledAt cancelReason cancellation { staffNote }
      closed closedAt confirmed test email phone customerLocale note customAttributes { key value } tags poNumber sourceName sourceIdentifier
      registeredSourceUrl app { name } clientIp currencyCode presentmentCurrencyCode taxesIncluded taxExempt dutiesIncluded
      displayFinancialStatus displayFulfillmentStatus returnStatus fullyPaid unpaid requiresShipping paymentGatewayNames discountCodes
      customer { id }
      billingAddress { firstName lastName name company address1 address2 city province provinceCode country countryCodeV2 zip phone }
      shippingAddress { firstName lastName name company address1 address2 city province provinceCode country countryCodeV2 zip phone }
      subtotalPriceSet { shopMoney { amount currencyCode } presentmentMoney { amount currencyCode } }
      totalPriceSet { shopMoney { amount currencyCode } presentmentMoney { amount currencyCode } }
      totalTaxSet { shopMoney { amount } presentmentMoney { amount } }
      totalDiscountsSet { shopMoney { amount } presentmentMoney { amount } }
      totalShippingPriceSet { shopMoney { amount } presentmentMoney { amount } }
      totalRefundedSet { shopMoney { amount } presentmentMoney { amount } }
      totalRefundedShippingSet { shopMoney { amount } }
      totalReceivedSet { shopMoney { amount } } netPaymentSet { shopMoney { amount } } totalOutstandingSet { shopMoney { amount } }
      totalTipReceivedSet { shopMoney { amount } } cartDiscountAmountSet { shopMoney { amount } }
      currentTotalPriceSet { shopMoney { amount } } originalTotalPriceSet { shopMoney { amount } }
      currentTotalDutiesSet { shopMoney { amount } } totalWeight
      taxLines { title rate ratePercentage priceSet { shopMoney { amount } presentmentMoney { amount } } channelLiable }";

    /// <summary>Line item fields, with original, discounted and after-all-discounts unit prices and the line totals.</summary>
    const string LineItemFields = @"id name title variantTitle sku vendor quantity currentQuantity refundableQuantity unfulfilledQuantity
        nonFulfillableQuantity requiresShipping taxable isGiftCard restockable product { id } variant { id } customAttributes { key value }
        originalUnitPriceSet { shopMoney { amount } presentmentMoney { amount } }
        discountedUnitPriceSet { shopMoney { amount } presentmentMoney { amount } }
        discountedUnitPriceAfterAllDiscountsSet { shopMoney { amount } presentmentMoney { amount } }
        originalTotalSet { shopMoney { amount } presentmentMoney { amount } }
        discountedTotalSet { shopMoney { amount } presentmentMoney { amount } }
        totalDiscountSet { shopMoney { amount } presentmentMoney { amount } }
        taxLines { title rate ratePercentage priceSet { shopMoney { amount } presentmentMoney { amount } } }
        discountAllocations { allocatedAmountSet { shopMoney { amount } presentmentMoney { amount } } discountApplication { __typename index } }
        weight { value unit } image { url altText }";

    /// <summary>Shipping line fields, with discounted price, tax lines and discount allocations.</summary>
    const string ShippingLineFields = @"id title code source carrierIdentifier deliveryCategory custom
        originalPriceSet { shopMoney { amount } presentmentMoney { amount } }
        discountedPriceSet { shopMoney { amount } presentmentMoney { amount } }
        taxLines { title rate priceSet { shopMoney { amount } } }
        discountAllocations { allocatedAmountSet { shopMoney { amount } } }";

    /// <summary>Discount application fields.</summary>
    const string DiscountApplicationFields = @"__typename allocationMethod targetSelection targetType index
        value { __typename ... on MoneyV2 { amount currencyCode } ... on PricingPercentageValue { percentage } }
        ... on DiscountCodeApplication { code } ... on ManualDiscountApplication { title description }
        ... on AutomaticDiscountApplication { title } ... on ScriptDiscountApplication { title }";

    /// <summary>Transaction fields. formattedGateway is the readable gateway name, gateway stays the raw code;
    /// paymentDetails gives the card brand, number and expiry for card transactions.</summary>
    const string TransactionFields = @"id kind status gateway formattedGateway manualPaymentGateway test paymentId authorizationCode errorCode processedAt createdAt
        amountSet { shopMoney { amount currencyCode } presentmentMoney { amount currencyCode } } parentTransaction { id }
        paymentDetails { __typename ... on CardPaymentDetails { company number name expirationMonth expirationYear paymentMethodName } }";

    /// <summary>
    /// Orders are sorted by CREATED_AT and can be filtered with $query. Nested lists are capped per
    /// order: 10 shipping lines, 20 discount applications, 250 line items, 50 fulfillments, 50
    /// refunds and 100 transactions, with none of them paged further. fulfillments and refunds are
    /// plain lists that take a first argument, not connections, which is why they have no nodes
    /// wrapper. Only this form selects receiptJson, risk and refund detail, and it reads discount
    /// applications and metafields in the same request. The bulk path splits that work between
    /// OrdersBulk1 and OrdersBulk2.
    /// </summary>
    public const string OrdersPaged = @"query Orders($first: Int!, $after: String, $query: String) {
  orders(first: $first, after: $after, query: $query, sortKey: CREATED_AT) {
    pageInfo { hasNextPage endCursor }
    nodes {
      " + OrderFields + @"
      shippingLines(first: 10) { nodes { " + ShippingLineFields + @" } }
      discountApplications(first: 20) { nodes { " + DiscountApplicationFields + @" } }
      lineItems(first: 250) { nodes { " + LineItemFields + @" } }
      fulfillments(first: 50) { id legacyResourceId name status displayStatus createdAt updatedAt deliveredAt inTransitAt estimatedDeliveryAt
        totalQuantity requiresShipping location { id } service { handle serviceName } trackingInfo { company number url }
        fulfillmentLineItems(first: 250) { nodes { quantity lineItem { id } } } }
      refunds(first: 50) { id legacyResourceId note createdAt processedAt totalRefundedSet { shopMoney { amount } presentmentMoney { amount } }
        refundLineItems(first: 250) { nodes { quantity restockType restocked lineItem { id } priceSet { shopMoney { amount } } subtotalSet { shopMoney { amount } } totalTaxSet { shopMoney { amount } } } }
        refundShippingLines(first: 10) { nodes { subtotalAmountSet { shopMoney { amount } } taxAmountSet { shopMoney { amount } } } }
        orderAdjustments(first: 10) { nodes { reason amountSet { shopMoney { amount } } taxAmountSet { shopMoney { amount } } } }
        transactions(first: 50) { nodes { id kind status gateway amountSet { shopMoney { amount } } } } }
      transactions(first: 100) { " + TransactionFields + @" receiptJson }
      risk { recommendation assessments { riskLevel provider { title } } }
      metafields(first: 20) { nodes { namespace key type value } }
    }
  }
}";

    /// <summary>Full orders matching the filter, with their transactions, fulfillments and refunds, as a bulk query with capped nested connections.</summary>
    public static string OrdersBulk1(string filter) => @"{ orders(" + FilterArgument(filter) + (string.IsNullOrWhiteSpace(filter) ? "" : ", ") + "sortKey: CREATED_AT" + @") { edges { node { " + OrderFields + @" shippingLines(first: 10) { nodes { " + ShippingLineFields + @" } } lineItems(first: 100) { nodes { " + LineItemFields + @" } }
      fulfillments(first: 20) { id legacyResourceId name status displayStatus createdAt updatedAt deliveredAt estimatedDeliveryAt location { id } trackingInfo { company number url } fulfillmentLineItems { edges { node { id quantity lineItem { id } } } } }
      refunds(first: 20) { id legacyResourceId note createdAt totalRefundedSet { shopMoney { amount } } } transactions(first: 100) { " + TransactionFields + @" } } } } }";

    /// <summary>Discount applications and metafields of the orders matching the filter, as a bulk query.</summary>
    public static string OrdersBulk2(string filter) => @"{ orders(" + FilterArgument(filter) + (string.IsNullOrWhiteSpace(filter) ? "" : ", ") + "sortKey: CREATED_AT" + @") { edges { node { id discountApplications { edges { node { " + DiscountApplicationFields + @" } } } metafields { edges { node { id namespace key type value } } } } } } }";

    /// <summary>
    /// Values of __typename that DiscountsPaged returns for a node's discount union. Comparing
    /// __typename with these values tells which inline fragment's fields are filled in. Only the
    /// basic and free-shipping variants, code and automatic, have a constant here.
    /// </summary>
    public const string DiscountCodeBasicTypeName = "DiscountCodeBasic";
    public const string DiscountAutomaticBasicTypeName = "DiscountAutomaticBasic";
    public const string DiscountCodeFreeShippingTypeName = "DiscountCodeFreeShipping";
    public const string DiscountAutomaticFreeShippingTypeName = "DiscountAutomaticFreeShipping";

    /// <summary>
    /// discount is a union, so only the fields of the fragment that matches __typename come back.
    /// Basic and free-shipping discounts select full detail: dates, usage limits, combination
    /// rules, minimum requirements, codes (first 250) and the products, variants or collections
    /// they apply to (first 250 each). Bxgy and app discounts select little more than title and
    /// status. Because this query has no bulk form, discount codes beyond 250 are read only as far
    /// as codesCount on the code-basic type.
    /// </summary>
    public const string DiscountsPaged = @"query Discounts($first: Int!, $after: String, $query: String) {
  discountNodes(first: $first, after: $after, query: $query) {
    pageInfo { hasNextPage endCursor }
    nodes { id discount { __typename
      ... on DiscountCodeBasic { title status summary startsAt endsAt usageLimit appliesOncePerCustomer asyncUsageCount createdAt updatedAt discountClasses
        codesCount { count } codes(first: 250) { nodes { id code } }
        combinesWith { orderDiscounts productDiscounts shippingDiscounts }
        minimumRequirement { __typename ... on DiscountMinimumSubtotal { greaterThanOrEqualToSubtotal { amount currencyCode } } ... on DiscountMinimumQuantity { greaterThanOrEqualToQuantity } }
        customerGets { appliesOnOneTimePurchase appliesOnSubscription
          value { __typename ... on DiscountPercentage { percentage } ... on DiscountAmount { amount { amount currencyCode } appliesOnEachItem } }
          items { __typename ... on AllDiscountItems { allItems } ... on DiscountProducts { products(first: 250) { nodes { id } } productVariants(first: 250) { nodes { id } } } ... on DiscountCollections { collections(first: 250) { nodes { id } } } } } }
      ... on DiscountCodeFreeShipping { title status summary startsAt endsAt usageLimit appliesOncePerCustomer asyncUsageCount maximumShippingPrice { amount currencyCode }
        codes(first: 250) { nodes { id code } } combinesWith { orderDiscounts productDiscounts shippingDiscounts }
        minimumRequirement { __typename ... on DiscountMinimumSubtotal { greaterThanOrEqualToSubtotal { amount currencyCode } } ... on DiscountMinimumQuantity { greaterThanOrEqualToQuantity } } }
      ... on DiscountCodeBxgy { title status summary codes(first: 10) { nodes { code } } }
      ... on DiscountCodeApp { title status }
      ... on DiscountAutomaticBasic { title status summary startsAt endsAt asyncUsageCount discountClasses combinesWith { orderDiscounts productDiscounts shippingDiscounts }
        minimumRequirement { __typename ... on DiscountMinimumSubtotal { greaterThanOrEqualToSubtotal { amount currencyCode } } ... on DiscountMinimumQuantity { greaterThanOrEqualToQuantity } }
        customerGets { value { __typename ... on DiscountPercentage { percentage } ... on DiscountAmount { amount { amount currencyCode } appliesOnEachItem } }
          items { __typename ... on AllDiscountItems { allItems } ... on DiscountProducts { products(first: 250) { nodes { id } } productVariants(first: 250) { nodes { id } } } ... on DiscountCollections { collections(first: 250) { nodes { id } } } } } }
      ... on DiscountAutomaticFreeShipping { title status summary startsAt endsAt maximumShippingPrice { amount currencyCode } }
      ... on DiscountAutomaticBxgy { title status summary }
      ... on DiscountAutomaticApp { title status } } }
  }
}";

    /// <summary>Shared gift-card fields.</summary>
    const string GiftCardFields = @"id lastCharacters maskedCode enabled expiresOn createdAt updatedAt deactivatedAt note
      balance { amount currencyCode } initialValue { amount currencyCode } customer { id } order { id name }
      recipientAttributes { recipient { id } preferredName message }";

    /// <summary>
    /// Gift cards are sorted by ID for stable cursors. GiftCardFields selects only lastCharacters
    /// and maskedCode, never the full card code.
    /// </summary>
    public const string GiftCardsPaged = @"query GiftCards($first: Int!, $after: String) {
  giftCards(first: $first, after: $after, sortKey: ID) { pageInfo { hasNextPage endCursor }
    nodes { " + GiftCardFields + @" } }
}";

    /// <summary>
    /// Bulk form of GiftCardsPaged; it selects the same shared gift-card fields.
    /// </summary>
    public const string GiftCardsBulk = @"{ giftCards { edges { node { " + GiftCardFields + @" } } } }";

    /// <summary>
    /// Selects the body together with bodySummary and the publish state and date of each page.
    /// </summary>
    public const string Pages = @"query Pages($first: Int!, $after: String) { pages(first: $first, after: $after) { pageInfo { hasNextPage endCursor }
  nodes { id handle title body bodySummary isPublished publishedAt createdAt updatedAt templateSuffix } } }";

    /// <summary>
    /// articlesCount is returned for each blog, so the number of articles read through Articles can
    /// be compared with it per blog.
    /// </summary>
    public const string Blogs = @"query Blogs($first: Int!, $after: String) { blogs(first: $first, after: $after) { pageInfo { hasNextPage endCursor }
  nodes { id handle title commentPolicy templateSuffix articlesCount { count } } } }";

    /// <summary>
    /// Articles are read across all blogs in one connection sorted by ID and can be narrowed with
    /// $query. blog { id handle } ties each article back to its blog, and commentsCount shows which
    /// articles need ArticleComments.
    /// </summary>
    public const string Articles = @"query Articles($first: Int!, $after: String, $query: String) { articles(first: $first, after: $after, query: $query, sortKey: ID) {
  pageInfo { hasNextPage endCursor }
  nodes { id handle title body summary tags isPublished publishedAt createdAt updatedAt templateSuffix author { name } blog { id handle }
    image { url altText width height } commentsCount { count } } } }";

    /// <summary>
    /// Reads the comments of one article, identified by its id, page by page, including the comment
    /// status and the author's name and email.
    /// </summary>
    public const string ArticleComments = @"query ArticleComments($id: ID!, $first: Int!, $after: String) { article(id: $id) { comments(first: $first, after: $after) {
  pageInfo { hasNextPage endCursor } nodes { id body bodyHtml status isPublished createdAt publishedAt author { name email } } } } }";

    /// <summary>
    /// Paged redirects, each with its path and target.
    /// </summary>
    public const string UrlRedirectsPaged = @"query UrlRedirects($first: Int!, $after: String) { urlRedirects(first: $first, after: $after) { pageInfo { hasNextPage endCursor } nodes { id path target createdAt } } }";
    /// <summary>
    /// Bulk form of UrlRedirectsPaged; it selects the same four fields.
    /// </summary>
    public const string UrlRedirectsBulk = @"{ urlRedirects { edges { node { id path target createdAt } } } }";

    /// <summary>
    /// GraphQL has no recursive selection, so menu items are spelled out to three levels: top
    /// items, their children and their grandchildren. Items nested any deeper are not selected.
    /// </summary>
    public const string Menus = @"query Menus($first: Int!, $after: String) { menus(first: $first, after: $after) { pageInfo { hasNextPage endCursor }
  nodes { id handle title isDefault
  items { id title type url resourceId tags items { id title type url resourceId items { id title type url resourceId } } } } } }";

    // ---- bulk operation control ----
    public const string BulkRun = @"mutation BulkRun($query: String!) { bulkOperationRunQuery(query: $query) { bulkOperation { id status createdAt } userErrors { field message } } }";
    /// <summary>
    /// After BulkRun returns an operation id, this query polls that operation. Once the status
    /// reaches a finished state, url points at the JSONL result file, and partialDataUrl points at
    /// whatever was written before a failure. objectCount and rootObjectCount show progress while
    /// the operation is still running.
    /// </summary>
    public const string BulkById = @"query BulkById($id: ID!) { bulkOperation(id: $id) { id status errorCode createdAt completedAt objectCount rootObjectCount fileSize url partialDataUrl type query } }";
    /// <summary>
    /// Reads the app's latest bulk operation of type QUERY without needing its id. This lets a
    /// caller find an operation that is already running or has finished, for example after losing
    /// the id returned by BulkRun.
    /// </summary>
    public const string BulkCurrent = @"query BulkCurrent { currentBulkOperation(type: QUERY) { id status errorCode createdAt completedAt objectCount rootObjectCount fileSize url partialDataUrl type query } }";
    /// <summary>
    /// Asks Shopify to cancel the bulk operation with the given id. The returned status and
    /// userErrors show whether the request was accepted.
    /// </summary>
    public const string BulkCancel = @"mutation BulkCancel($id: ID!) { bulkOperationCancel(id: $id) { bulkOperation { id status } userErrors { field message } } }";

    /// <summary>
    /// With a blank filter the whole argument list is left out, because an empty products() is not
    /// valid GraphQL. OrdersBulk1 always passes sortKey, so it only needs the comma to change. For
    /// example, the filter status:active gives products(query: "status:active"). Variants, media,
    /// metafields and collections are uncapped here. Inside VariantFields, barcodes, media and
    /// inventory levels keep their first limits.
    /// </summary>
    public static string ProductsBulk(string filter) => @"{ products" + (string.IsNullOrWhiteSpace(filter) ? "" : "(" + FilterArgument(filter) + ")") + @" { edges { node {
      id legacyResourceId handle title descriptionHtml description vendor productType status tags createdAt updatedAt publishedAt
      onlineStoreUrl isGiftCard hasOnlyDefaultVariant totalInventory tracksInventory templateSuffix requiresSellingPlan combinedListingRole
      seo { title description } category { id name fullName } featuredMedia { id }
      options { id name position optionValues { id name hasVariants swatch { color } } }
      variants { edges { node { " + VariantFields + @" } } }
      media { edges { node { id alt mediaContentType status
        ... on MediaImage { image { url width height altText } mimeType }
        ... on Video { sources { url mimeType } }
        ... on ExternalVideo { embedUrl originUrl } } } }
      metafields { edges { node { id namespace key type value definition { name } } } }
      collections { edges { node { id } } }
    } } } }";

    /// <summary>Translatable content of one resource type with the translations of each given locale (aliased translations{locale}), paged.</summary>
    public static string Translatable(IEnumerable<string> locales)
    {
        // Collects one aliased translations field per locale, to be spliced into each resource
        // node.
        var fragments = new System.Text.StringBuilder();
        // With no locales, no translations fields are added and only the source
        // translatableContent is requested. The fields are emitted in the order the sequence
        // yields the locales.
        foreach (string locale in locales)
        {
            // GraphQL will not accept the same field twice with different arguments unless each
            // has its own alias, so every locale gets one. For pt-BR this emits translationspt_BR:
            // translations(locale: "pt-BR") { key value locale outdated }. The doubled braces in
            // the interpolated string produce literal braces in the output.
            fragments.Append($@"
        translations{LocaleAlias(locale)}: translations(locale: ""{locale}"") {{ key value locale outdated }}");
        }
        // resourceType stays a variable, so one built string serves every resource type for the
        // same set of locales. translatableContent returns each source key with its value, locale
        // and digest. The digest is the value Shopify asks for when a translation is registered
        // against that content.
        return @"query Translatable($first: Int!, $after: String, $resourceType: TranslatableResourceType!) { translatableResources(first: $first, after: $after, resourceType: $resourceType) {
  pageInfo { hasNextPage endCursor } nodes { resourceId translatableContent { key value digest locale }" + fragments.ToString() + @" } } }";
    }

    /// <summary>GraphQL aliases are plain identifiers, so escape a locale tag (ru-RU -> ru_RU).</summary>
    public static string LocaleAlias(string locale) => new(locale.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>"query: "..."" for a filtered bulk pass, escaping the quote characters the query shape requires; the caller adds the parentheses and commas.</summary>
    public static string FilterArgument(string filter)
    {
        // A null, empty or whitespace-only filter yields an empty string, so callers can
        // concatenate the result without any checks.
        if (string.IsNullOrWhiteSpace(filter)) return string.Empty;
        // Backslashes are escaped before quotes. Escaping the quotes first would let the second
        // Replace double the backslashes it had just added. For example, the filter title:"a\b"
        // becomes query: "title:\"a\\b\"", which is a valid string literal inside the bulk query
        // document.
        return "query: \"" + filter.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
