// Stand-in for Shopify's Admin API: starts the server with the command line's settings.
ShopifyStandIn.ShopifyServer.Build(args).Run();
